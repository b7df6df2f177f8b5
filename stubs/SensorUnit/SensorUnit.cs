// Stand-in for a sensor unit on the network: a device that can't be had here. It builds the
// 58-byte announcement that SearchKPWL's Listener reads and sends it to UDP port 16000 on
// 127.0.0.1 only (no broadcast).
using System;
using System.Net.Sockets;
using System.Text;

namespace SensorUnit {
	public static class Program {
		static int Main(string[] args) {
			if (args.Length != 3) {
				Console.Error.WriteLine("使い方: SensorUnit.exe シリアル(16進4桁) 機種名 アドレス");
				return 1;
			}
			var packet = BuildPacket(args[0], args[1], args[2]);
			using (var client = new UdpClient()) {
				client.Send(packet, packet.Length, "127.0.0.1", 16000);
			}
			Console.WriteLine("127.0.0.1:16000 へ送信しました: {0}", BitConverter.ToString(packet));
			return 0;
		}

		/// <summary>
		/// Header 0-7, serial 8-9 big-endian, model 24-39 padded with spaces, the four address parts
		/// as text padded to 3 bytes at 40, 44, 48, 52 with dots between, end mark 3 at 56 and the
		/// XOR of bytes 1 to 56 at 57. The address parts are written as given, even out of range.
		/// </summary>
		public static byte[] BuildPacket(string serial, string model, string address) {
			var packet = new byte[58];
			Encoding.ASCII.GetBytes("\x02KP-WL1 ", 0, 8, packet, 0);
			ushort number = Convert.ToUInt16(serial, 16);
			packet[8] = (byte)(number >> 8);
			packet[9] = (byte)number;
			Encoding.ASCII.GetBytes(model.PadRight(16), 0, 16, packet, 24);
			var parts = address.Split('.');
			for (int i = 0; i < 4; i++) {
				Encoding.ASCII.GetBytes(parts[i].PadRight(3), 0, 3, packet, 40 + 4 * i);
				if (i < 3) {
					packet[43 + 4 * i] = (byte)'.';
				}
			}
			packet[56] = 3;
			for (int i = 1; i < 57; i++) {
				packet[57] ^= packet[i];
			}
			return packet;
		}
	}
}
