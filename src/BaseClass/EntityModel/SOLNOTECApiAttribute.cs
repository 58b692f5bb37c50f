/*
 * Names an entity in the API: the name under which a class such as SOLNOTECWebConfigurable is
 * known.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class SOLNOTECApiAttribute : Attribute
    {
        private readonly string _name;

        public SOLNOTECApiAttribute(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }
    }
}
