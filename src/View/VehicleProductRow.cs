/*
 * Row describing one vehicle product: id, name, code, packing and group.
 */
namespace ParkingPlugin.View
{
    public class VehicleProductRow
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Packing { get; set; }
        public string GroupName { get; set; }
    }
}
