using System.Reflection;
using Xunit;

namespace SP13RemoteControl.Tests
{
    public class DeviceStatusTests
    {
        [Fact]
        public void ZonesAreReadFromTheZoneField()
        {
            // setToData hands the GET_DEVICE_STATUS reply to these two, in this order, and then
            // to WPF, which does not run here.
            var refresh = new Refresh();
            string reply = "DATA;OBJECT_ID=A9;COMMAND=GET_DEVICE_STATUS;VALUE=SN=456,TEMP=40,ZONE=0120999999";
            foreach (string name in new[] { "setZonesCount", "setZonesList" })
                typeof(Refresh).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(refresh, new object[] { reply });
            Assert.Equal(4, refresh.getZonesCount);
            Assert.Equal(new[] { 0, 1, 2, 0 }, refresh.getZonesList);
        }
    }
}
