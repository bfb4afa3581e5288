using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace DigitalRuby.IPBanCore
{
    /// <summary>
    /// An inclusive range of IPv4 or IPv6 addresses, written as one address ("1.2.3.4"), CIDR ("1.2.3.0/24") or
    /// first and last address ("1.2.3.4-1.2.3.9")
    /// </summary>
    public class IPAddressRange : IEquatable<IPAddressRange>
    {
        private readonly UInt128 begin;
        private readonly UInt128 end;

        /// <summary>
        /// First address of the range
        /// </summary>
        public IPAddress Begin { get; }

        /// <summary>
        /// Last address of the range
        /// </summary>
        public IPAddress End { get; }

        private IPAddressRange(IPAddress begin, IPAddress end)
        {
            Begin = begin;
            End = end;
            this.begin = ToNumber(begin);
            this.end = ToNumber(end);
        }

        /// <summary>
        /// Parse a range from one address, CIDR (address/prefix length) or first-last address
        /// </summary>
        /// <param name="s">String</param>
        /// <returns>Range</returns>
        /// <exception cref="FormatException">s is not a range</exception>
        public static IPAddressRange Parse(string s)
        {
            s = s?.Trim() ?? throw new ArgumentNullException(nameof(s));
            int dash = s.IndexOf('-');
            if (dash >= 0)
            {
                IPAddress first = ParseAddress(s[..dash]);
                IPAddress last = ParseAddress(s[(dash + 1)..]);
                if (first.AddressFamily != last.AddressFamily || ToNumber(first) > ToNumber(last))
                {
                    throw new FormatException("Invalid ip address range " + s);
                }
                return new IPAddressRange(first, last);
            }
            int slash = s.IndexOf('/');
            if (slash >= 0)
            {
                IPAddress ip = ParseAddress(s[..slash]);
                int bits = Bits(ip);
                if (!int.TryParse(s[(slash + 1)..], out int prefix) || prefix < 0 || prefix > bits)
                {
                    throw new FormatException("Invalid ip address range " + s);
                }
                int hostBits = bits - prefix;
                UInt128 hostMask = (hostBits == 128 ? UInt128.MaxValue : (UInt128.One << hostBits) - 1);
                UInt128 number = ToNumber(ip);
                return new IPAddressRange(ToAddress(number & ~hostMask, ip.AddressFamily), ToAddress(number | hostMask, ip.AddressFamily));
            }
            IPAddress single = ParseAddress(s);
            return new IPAddressRange(single, single);
        }

        /// <summary>
        /// Whether an address is in the range; an IPv4 address mapped to IPv6 counts as the IPv4 address
        /// </summary>
        /// <param name="ipAddress">Ip address</param>
        /// <returns>True if in the range</returns>
        public bool Contains(IPAddress ipAddress)
        {
            if (ipAddress == null)
            {
                return false;
            }
            if (ipAddress.IsIPv4MappedToIPv6 && Begin.AddressFamily == AddressFamily.InterNetwork)
            {
                ipAddress = ipAddress.MapToIPv4();
            }
            if (ipAddress.AddressFamily != Begin.AddressFamily)
            {
                return false;
            }
            UInt128 number = ToNumber(ipAddress);
            return number >= begin && number <= end;
        }

        /// <summary>
        /// The range as one address, CIDR where the range is a whole block, or first-last address
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            if (begin == end)
            {
                return Begin.ToString();
            }
            UInt128 size = end - begin;
            if ((size & (size + 1)) == 0 && (begin & size) == 0)
            {
                // size + 1 is a power of two and begin is aligned to it
                int hostBits = 128 - (int)UInt128.LeadingZeroCount(size);
                return Begin + "/" + (Bits(Begin) - hostBits);
            }
            return Begin + "-" + End;
        }

        /// <inheritdoc />
        public bool Equals(IPAddressRange other)
        {
            return other is not null && other.Begin.AddressFamily == Begin.AddressFamily && other.begin == begin && other.end == end;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return Equals(obj as IPAddressRange);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return HashCode.Combine(Begin.AddressFamily, begin, end);
        }

        private static IPAddress ParseAddress(string s)
        {
            if (!IPAddress.TryParse(s.Trim(), out IPAddress ip) ||
                (ip.AddressFamily != AddressFamily.InterNetwork && ip.AddressFamily != AddressFamily.InterNetworkV6))
            {
                throw new FormatException("Invalid ip address " + s);
            }
            return ip;
        }

        private static int Bits(IPAddress ip)
        {
            return (ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
        }

        private static UInt128 ToNumber(IPAddress ip)
        {
            Span<byte> bytes = stackalloc byte[16];
            ip.TryWriteBytes(bytes, out int count);
            return (count == 4 ? BinaryPrimitives.ReadUInt32BigEndian(bytes) : BinaryPrimitives.ReadUInt128BigEndian(bytes));
        }

        private static IPAddress ToAddress(UInt128 number, AddressFamily family)
        {
            byte[] bytes = new byte[family == AddressFamily.InterNetwork ? 4 : 16];
            if (bytes.Length == 4)
            {
                BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)number);
            }
            else
            {
                BinaryPrimitives.WriteUInt128BigEndian(bytes, number);
            }
            return new IPAddress(bytes);
        }
    }
}
