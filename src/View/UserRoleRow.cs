/*
 * Grid row pairing a username with its role name.
 */
namespace ParkingPlugin.View
{
    public class UserRoleRow
    {
        public string Username { get; set; }
        public string Role { get; set; }
    }
}
