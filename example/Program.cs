/*
 * Builds a packet from the command-line text with the 8-bit or 16-bit DLE object, then feeds it
 * back in two chunks after a leading 0xFF byte to show reception across partial input. Receive
 * hides the two variants behind int addresses. Both DLE objects are static, so Main and Receive
 * share them.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DLE {
    class Program {
        static DLE8bit dle8 = new DLE8bit();
        static DLE16bit dle16 = new DLE16bit();

        static int Main(string[] args) {
            int bits = 0, from = 0, to = 0;
            // Each address must fit the chosen width: for 8 bits, 1 << 8 = 256, so 0 to 255 pass.
            if (args.Length != 4 || !int.TryParse(args[0], out bits) || (bits != 8 && bits != 16) ||
                !int.TryParse(args[1], out from) || !int.TryParse(args[2], out to) ||
                from < 0 || to < 0 || from >= 1 << bits || to >= 1 << bits) {
                Console.WriteLine("usage: dotnet run --project example -- BITS(8|16) FROM TO TEXT");
                return 1;
            }

            List<byte> data = new List<byte>(Encoding.ASCII.GetBytes(args[3]));
            // The byte casts lose nothing because the range check already passed.
            List<byte> packet = bits == 8
                ? dle8.PrepareRS485Packet((byte)from, (byte)to, data)
                : dle16.PrepareRS485Packet(from, to, data);
            Console.WriteLine("packet: " + BitConverter.ToString(packet.ToArray()).Replace("-", " "));

            //a noise byte and the first part of the packet arrive, then the rest
            List<byte> rxData = new List<byte>();
            rxData.Add(0xFF);
            int half = packet.Count / 2;
            rxData.AddRange(packet.GetRange(0, half));
            // from, to and data are passed by ref, so each check can overwrite the values parsed
            // from the arguments.
            Console.WriteLine("part 1: packet found: " + Receive(bits, rxData, ref from, ref to, ref data));
            rxData.AddRange(packet.GetRange(half, packet.Count - half));
            bool found = Receive(bits, rxData, ref from, ref to, ref data);
            Console.WriteLine("part 2: packet found: " + found);
            if (!found) {
                return 1;
            }
            if (bits == 8) {
                dle8.removeDlePacket(ref rxData);
            } else {
                dle16.removeDlePacket(ref rxData);
            }
            Console.WriteLine("from {0} to {1}: {2}", from, to, Encoding.ASCII.GetString(data.ToArray()));
            return 0;
        }

        static bool Receive(int bits, List<byte> rxData, ref int from, ref int to, ref List<byte> data) {
            // The check gets a fresh list rather than the caller's current one.
            data = new List<byte>();
            if (bits == 16) {
                return dle16.CheckDlePacket(rxData, ref from, ref to, ref data);
            }
            // The 8-bit check takes byte refs, so temporaries are used and then widened back to
            // int.
            byte from8 = 0, to8 = 0;
            bool found = dle8.CheckDlePacket(rxData, ref from8, ref to8, ref data);
            from = from8;
            to = to8;
            return found;
        }
    }
}
