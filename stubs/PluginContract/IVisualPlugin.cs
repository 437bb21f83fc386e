// Stand-in for the point-of-sale host's plug-in contract: only the members that the plug-in
// implements for its host and raises to it.
using System;
using System.Collections.Generic;

namespace InventoryPlusPlugIn
{
    public enum PluginType
    {
        BillerModule
    }

    public class PluginEventArgs : EventArgs
    {
        public PluginType pluginType { get; set; }
        public object param { get; set; }
    }

    public interface IVisualPlugin
    {
        string Name { get; set; }
        string Connection { get; set; }
        string ImagePath { get; set; }
        byte[] image { get; }
        List<PluginType> Extention { get; }
        object param { get; set; }
        int Permission { get; }

        event EventHandler<PluginEventArgs> RaisePluginEvent;

        void Proc();
        object GetView();
        object GetView(object param);
        void Func(object param);
    }
}
