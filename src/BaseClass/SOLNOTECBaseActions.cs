/*
 * The base of every driver: the callbacks it raises to its host, the address it is linked to and
 * whether that link is online.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole { get; set; }
        public Action<string, Exception> onException { get; set; }
        public Action<string> onError { get; set; }
        public Action onInvalidIP { get; set; }
        public Action onInvalidToken { get; set; }
        /// <summary>
        /// A report of devices is framed by onBegin and onEnd; each device in it comes through
        /// onAdd the first time and through onUpdate after that.
        /// </summary>
        public Action onBegin { get; set; }
        public Action onEnd { get; set; }
        public Action<SOLNOTECBaseDevice> onAdd { get; set; }
        public Action<SOLNOTECBaseDevice> onUpdate { get; set; }

        public string Address { get; set; } = string.Empty;
        public bool isOnline { get; set; }

        /// <summary>
        /// The base holds nothing to release; drivers override it to close their links.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
