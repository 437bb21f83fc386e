/*
 * Gives the plugin a single shared DBHelperInvPlus subclass whose ConnectionString returns
 * whatever was last assigned to the public _ConnectionString field. The instance is created on
 * first access to Instance.
 */
using InventoryPlusPlugIn;
using InvPlusDBProvider;
using System;

namespace ParkingPlugin.Helper
{
    public class DBHelper: DBHelperInvPlus
    {
        public EventHandler<PluginEventArgs>? EstimationTrigerParentMethodhandler;
        public string? _ConnectionString;
        public override string? ConnectionString { get { return _ConnectionString; } }

        private static DBHelper? instance;

        private DBHelper() { }

        public static DBHelper Instance
        {
            get
            {
                if (instance == null)
                    instance = new DBHelper();
                return instance;
            }
        }
    }
}
