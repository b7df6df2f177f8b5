/*
 * Listens for UDP broadcasts on port 16000 and turns each valid 58-byte announcement into a
 * SmartSensor, which it raises through SmartSensorDetected. Start arms one asynchronous receive.
 * Each completion in OnReceive arms the next receive before parsing the datagram. TryParse checks
 * the length, the header, the end mark and an XOR check byte before it decodes the serial, model
 * and address. Stop closes the socket, and the pending callback then ends the loop through
 * ObjectDisposedException. Handlers run on the receive callback thread, not on the UI thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Diagnostics;

namespace SearchKPWL {

	public class SmartSensorEventArgs : EventArgs {
		public SmartSensorEventArgs(SmartSensor sensor) {
			Sensor = sensor;
		}
		public SmartSensor Sensor { get; private set; }
	}

	public class SmartSensor : IEquatable<SmartSensor> {

		public string SerialNumber { get; private set; }
		public string ModelNumber { get; private set; }
		public string IPAddress { get; private set; }
		public DateTime ReceivedTime { get; private set; }

		public SmartSensor(string address, string serial, string model, DateTime receivedTime) {
			SerialNumber = serial;
			ModelNumber = model;
			IPAddress = address;
			ReceivedTime = receivedTime;
		}

		/// <summary>
		/// Two sensors are equal when address, serial and model all match; ReceivedTime is ignored,
		/// so a repeated announcement from the same unit compares equal.
		/// </summary>
		public bool Equals(SmartSensor other) {
			if (other == null) {
				return false;
			}
			return
				IPAddress == other.IPAddress &&
				SerialNumber == other.SerialNumber &&
				ModelNumber == other.ModelNumber;
		}

		public override bool Equals(object obj) {
			return Equals(obj as SmartSensor);
		}

		/// <summary>
		/// Hashing only the address stays consistent with Equals, because equal sensors always
		/// share an address.
		/// </summary>
		public override int GetHashCode() {
			return IPAddress.GetHashCode();
		}
	}

	public class Listener {
		static readonly byte[] headers = Encoding.ASCII.GetBytes("\x02KP-WL1 ");

		private UdpClient client;
		private IPEndPoint endPoint;

		public Listener() {
			// Binds local port 16000 so broadcasts to that port arrive; construction fails if
			// another socket already holds the port.
			client = new UdpClient(16000);
			client.EnableBroadcast = true;
			// Only a starting value for EndReceive, which overwrites a local copy with each
			// sender's endpoint.
			endPoint = new IPEndPoint(IPAddress.Any, 16000);
		}

		public event EventHandler<SmartSensorEventArgs> SmartSensorDetected;

		public void Start() {
			client.BeginReceive(OnReceive, null);
		}

		public void Stop() {
			client.Close();
		}

		protected virtual void OnSmartSensorDetected(SmartSensorEventArgs e) {
			if (SmartSensorDetected != null) {
				SmartSensorDetected(this, e);
			}
		}

		private void OnReceive(IAsyncResult ar) {
			var armed = false;
			try {
				var ep = endPoint;
				var data = client.EndReceive(ar, ref ep);
				//次の受信をセット
				client.BeginReceive(OnReceive, null);
				armed = true;

				SmartSensor sensor;
				if (TryParse(data, out sensor)) {
					OnSmartSensorDetected(new SmartSensorEventArgs(sensor));
				}
			}
			catch (ObjectDisposedException) {
				//closeしているので何もしない
			}
			catch (Exception ex) {
				// Any other error re-arms unless the receive was already armed (an error in a
				// handler), so one bad receive does not stop listening and only one receive is
				// pending. After Stop the disposed client ends the loop instead.
				Trace.WriteLine(string.Format(
					"受信時に例外が発生しました。{0}{1}",
					Environment.NewLine, ex));
				//次の受信をセット
				if (!armed) {
					client.BeginReceive(OnReceive, null);
				}
			}
		}

		private static bool TryParse(byte[] data, out SmartSensor sensor) {
			sensor = null;
			if (data == null) {
				Trace.WriteLine("受信データがnullでした。");
				return false;
			}

			// 0-57
			// データの長さを確認する
			if (data.Length != 58) {
				Trace.WriteLine(string.Format("受信データの長さ {0} バイトは不正です。", data.Length));
				return false;
			}

			// 0-7
			// ヘッダを確認する
			for (int i = 0; i < headers.Length; i++) {
				if (data[i] != headers[i]) {
					Trace.WriteLine(string.Format("{0} バイト目が不正です。:{1}", i, BitConverter.ToString(data)));
					return false;
				}
			}

			// 56
			// エンドマークを確認する
			if (data[56] != 3) {
				Trace.WriteLine(string.Format("56 バイト目が不正です。:{0}", BitConverter.ToString(data)));
				return false;
			}

			// 57
			// BCCを確認する
			byte bcc = 0;
			// The check byte is the XOR of bytes 1 to 56, leaving out byte 0; if those bytes XOR
			// to 0x5A, byte 57 must also be 0x5A.
			for (int i = 1; i < 57; i++) {
				bcc ^= data[i];
			}
			if (data[57] != bcc) {
				Trace.WriteLine(string.Format("BCCが不正です。:実際の値={0},バイナリの値={1}  {2}", data[57], bcc, BitConverter.ToString(data)));
				return false;
			}

			// 8-9
			// シリアル番号
			string serial = ((data[8] << 8) | data[9]).ToString("X4");

			// 24-39
			// 機種名
			string model = Encoding.ASCII.GetString(data, 24, 16).TrimEnd(' ');

			// 40 - 54
			// アドレス
			var address = new string[4];
			// Each octet is three ASCII characters at offsets 40, 44, 48 and 52, so bytes 43, 47,
			// 51 and 55 are never read; the serial above reads bytes 8 and 9 big-endian, so 0x01
			// 0x2F gives "012F".
			for (int i = 0; i < 4; i++) {
				address[i] = ParseIPDigit(data, 4 * i + 40);
				if (address[i] == null) {
					Trace.WriteLine(string.Format("IPアドレスの{0}桁目が不正でした 。{1}", i + 1, BitConverter.ToString(data)));
					return false;
				}
			}
			string ip_address = string.Join(".", address);

			// ReceivedTime is the local clock at parse time, not a value sent by the device.
			sensor = new SmartSensor(ip_address, serial, model, DateTime.Now);
			return true;
		}

		private static string ParseIPDigit(byte[] data, int index) {
			// Trailing padding is trimmed, so "10 " parses as 10, and re-formatting drops leading
			// zeros, so "007" becomes "7".
			string text = Encoding.ASCII.GetString(data, index, 3).TrimEnd(' ');
			int digit;
			if (!int.TryParse(text, out digit)) {
				return null;
			}
			// int.TryParse also accepts a sign, so this check rejects "-1" as well as "300".
			if (digit < 0 || 255 < digit) {
				return null;
			}
			return digit.ToString();
		}
	}
}
