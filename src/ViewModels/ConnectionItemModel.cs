using System;   
using System.Windows;      

namespace CalvaBex.Viewer.ViewModels
{
    /// <summary>
    /// This class describe the behaviour of RPC Host item model which has to be displayed  
    /// </summary>
    internal class ConnectionItemModel
    {
        public string Icon { get; set; }
        public string ComputerName { get; set; }
        public HostDetail HostDetail { get; set; }  
        public int ItemIndex { get; set; }     
        public DateTime SendTime { get; set; }        
        public bool IsResponseAwaiting { get; set; }

        /// <summary>
        /// Enabled only while ConnectionStatus is NotConnected (0, its default), so a new item starts enabled.
        /// </summary>
        public bool ConnectButtonEnabledStatus
        {
            get { return ConnectionStatus == ViewerConnectionStatus.NotConnected; }
        }
      
        public Visibility ConnectionButtonVisibility { get; set; }

        /// <summary>
        /// Any nonzero value disables the connect button through ConnectButtonEnabledStatus.
        /// </summary>
        public int ConnectionStatus { get; set; }

        public ConnectionItemModel()
        {
            ConnectionButtonVisibility = Visibility.Visible;
        }
    }
}
