/*
 * Holds two settable values, a flag that starts true and a text value that starts empty; the class
 * carries the webConfigurable name through the SOLNOTECApi attribute.
 */
namespace SOLNOTEC.BaseClass.EntityModel
{
    [SOLNOTECApi("webConfigurable")]
    public class SOLNOTECWebConfigurable
    {
        private bool _hasUrl   = true;
        private string _url = string.Empty;
        
        public SOLNOTECWebConfigurable() { }
        
        public bool hasUrl
        {
            get { return _hasUrl; }
            set { _hasUrl = value; }
        }
        
        public string url
        {
            get { return _url; }
            set { _url = value; }
        }
    }
}
