/*
 * Supplies one shared BLE adapter through the Xamarin.Forms dependency service, building it lazily
 * with low-latency scanning.
 */
using System.Collections.Generic;
using Android.Bluetooth.LE;
using Zalrevel.BLE;
using Zalrevel.BLE.Droid;
using Zalrevel.NeoBeat.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(Liveborn.Droid.DependencyService.AdapterProvider))]
namespace Liveborn.Droid.DependencyService
{

    public class AdapterProvider : IAdapterProvider
    {
        /// <summary>
        /// Static, so every resolved provider returns the same adapter.
        /// </summary>
        private static Adapter _adapter;

        public IAdapter GetCurrentAdapter(List<string> scanFilterNameList)
        {
            // Only the first call's filter list is used; later lists are ignored.
            if (_adapter == null)
            {
                _adapter = new Adapter(ScanMode.LowLatency, scanFilterNameList);
            }
            return _adapter;
        }
    }
}
