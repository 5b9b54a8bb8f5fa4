namespace CaldaRen.Code
{
    using System;
    using System.Runtime.InteropServices;
    using Extensibility;
    using Microsoft.Office.Interop.Excel;

    /// <summary>
    /// The COM add-in class that Excel loads: it creates the Manager when Excel connects the
    /// add-in and shuts it down when Excel disconnects it.
    /// </summary>
    [ComVisible(true)]
    [ProgId("CaldaRen.Connect")]
    [Guid("8E3B2C71-64A5-4F0B-A7D2-1C9E5F40B6A3")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Connect : IDTExtensibility2
    {
        private Manager _manager;

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            this._manager = new Manager((Application)application);
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            if (this._manager != null)
            {
                this._manager.Shutdown();
            }
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }
    }
}
