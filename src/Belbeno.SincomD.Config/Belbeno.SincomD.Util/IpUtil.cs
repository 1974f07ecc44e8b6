/*
 * Validates controller addresses typed as dotted IPv4 with an optional port, and holds a websocket
 * close code.
 */
using System.Globalization;
using System.Linq;

namespace Belbeno.SincomD.Util
{
    public static class IpUtil
    {
        // Код, с которым websocket-sharp сообщает о закрытии по CloseAsync() без кода
        public const ushort WebsocketClosedGracefully = 1005;

        // a.b.c.d или a.b.c.d:port
        public static bool IsIpAddrWithPortValid(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return false;
            }

            var parts = address.Split(':');
            if (parts.Length > 2 || (parts.Length == 2 && !IsNumberInRange(parts[1], 1, 65535)))
            {
                return false;
            }

            var octets = parts[0].Split('.');
            return octets.Length == 4 && octets.All(octet => IsNumberInRange(octet, 0, 255));
        }

        private static bool IsNumberInRange(string text, int min, int max)
        {
            // NumberStyles.None rejects signs and spaces, so "-1" fails at parsing, not at the
            // range check.
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number) &&
                   number >= min && number <= max;
        }
    }
}
