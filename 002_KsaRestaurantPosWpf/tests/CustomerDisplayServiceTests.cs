using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using KsaRestaurantPos.Wpf.Services.Hardware;
using Xunit;

namespace KsaRestaurantPos.Wpf.Tests
{
    public class CustomerDisplayServiceTests
    {
        [Theory]
        [InlineData("escpos", "1B400C", "1B5141", "1B5142")]
        [InlineData("CD5220", "0C", "1B5141", "1B5142")]
        [InlineData("utc", "1F", "1B7541", "1B7542")]
        public void SendMessage_WritesClearAndTwoRowsCutOrPaddedToTheDisplayWidthAndEnded(string protocol, string clear, string row1, string row2)
        {
            using var pair = new PtyPair();
            using var display = new SerialPort(pair.B) { ReadTimeout = 3000 };
            display.Open();

            Assert.True(CustomerDisplayService.SendMessage(pair.A, 9600, "Total 12.50 ر.س", "Thank you for visiting us", protocol));

            var expected = Convert.FromHexString(clear + row1).Concat(Encoding.ASCII.GetBytes("Total 12.50 ?.?     \r"))
                .Concat(Convert.FromHexString(row2)).Concat(Encoding.ASCII.GetBytes("Thank you for visiti\r")).ToArray();
            var got = new byte[expected.Length];
            for (int i = 0; i < got.Length; i++) got[i] = (byte)display.ReadByte();
            Assert.Equal(Convert.ToHexString(expected), Convert.ToHexString(got));

            Assert.False(CustomerDisplayService.SendMessage(pair.A + "-none", 9600, "Total", "", protocol));
        }
    }
}
