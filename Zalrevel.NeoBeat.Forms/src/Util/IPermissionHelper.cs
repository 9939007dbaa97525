/*
 * Async checks, each yielding a bool, for Bluetooth being on and for Bluetooth and storage
 * permissions.
 */
using System.Threading.Tasks;

namespace Zalrevel.NeoBeat.Forms.Util
{
    public interface IPermissionHelper
    {
        Task<bool> CheckBluetoothEnabledAsync();
        Task<bool> CheckForBluetoothPermissionAsync();
        Task<bool> CheckStoragePermissionAsync();
    }
}
