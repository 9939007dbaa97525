/*
 * Returns the current BLE adapter for a given list of scan filter name strings.
 */
using Zalrevel.BLE;
using System.Collections.Generic;

namespace Zalrevel.NeoBeat.Forms
{
    public interface IAdapterProvider
    {
        IAdapter GetCurrentAdapter(List<string> scanFilterNameList);
    }
}
