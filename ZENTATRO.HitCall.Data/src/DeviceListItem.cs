/*
 * Pairs a device's number, display name and id for a selection list, where ToString supplies the
 * displayed name.
 */
using System;

namespace ZENTATRO.HitCall.Data
{
    public class DeviceListItem
    {
        public int DeviceNumber { get; set; }
        public String DeviceName { get; set; }
        public String DeviceId { get; set; }

        public DeviceListItem(int number, String name, String id)
        {
            this.DeviceNumber = number;
            this.DeviceName = name;
            this.DeviceId = id;
        }

        public override String ToString()
        {
            return this.DeviceName;
        }
    }
}
