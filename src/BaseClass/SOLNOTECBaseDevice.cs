/*
 * The fields every device shares: identity, state flags, console and exception hooks, and the
 * capability records that its kind fills in.
 */
using System;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        private readonly SOLNOTECCapabilities _capabilities = new SOLNOTECCapabilities();

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;

        public bool hasPolling { get; set; }
        public bool isInitialized { get; set; }
        public bool isAvailable { get; set; }

        public Action<string> onConsole { get; set; }
        public Action<string, Exception> onException { get; set; }

        /// <summary>
        /// A class whose records are fields, so callers can take a record by ref and write into
        /// this device.
        /// </summary>
        public SOLNOTECCapabilities Capabilities
        {
            get { return _capabilities; }
        }
    }
}
