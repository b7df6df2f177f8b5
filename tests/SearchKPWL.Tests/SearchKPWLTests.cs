using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// どのテストも UDP 16000 番を使うので並列に走らせない
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SearchKPWL.Tests {
	public class SearchKPWLTests {
		static void Send(byte[] packet) {
			using (var client = new UdpClient()) {
				client.Send(packet, packet.Length, "127.0.0.1", 16000);
			}
		}

		static byte[] Packet(string serial, string model, string address) {
			return SensorUnit.Program.BuildPacket(serial, model, address);
		}

		// フォームのイベントを処理しながら、条件が成り立つか時間切れまで待つ
		static bool PumpUntil(Func<bool> condition, int milliseconds) {
			var watch = Stopwatch.StartNew();
			while (!condition() && watch.ElapsedMilliseconds < milliseconds) {
				Application.DoEvents();
				Thread.Sleep(20);
			}
			// The condition is checked once more after the loop, so the result is false only if it
			// still fails at the time limit; passing () => false just pumps for the whole time.
			return condition();
		}

		// 受信した順に SmartSensor を集める
		static List<SmartSensor> Collect(Listener listener) {
			var received = new List<SmartSensor>();
			listener.SmartSensorDetected += (sender, e) => {
				lock (received) {
					received.Add(e.Sensor);
				}
			};
			return received;
		}

		static int Count(List<SmartSensor> received) {
			lock (received) {
				return received.Count;
			}
		}

		[Fact]
		public void FindingAUnitShowsTheFirstUnitsAddress() {
			var listener = new Listener();
			var form = new SearchKPWL();
			try {
				listener.SmartSensorDetected += (sender, e) => form.AddSensor(e.Sensor);
				listener.Start();
				form.Show();
				var text = form.Controls["txtResult1"];
				Send(Packet("0001", "MODEL-A", "127.0.0.1"));
				Assert.True(PumpUntil(() => text.Text != "", 5000));
				Send(Packet("0002", "MODEL-B", "127.0.0.2"));
				// The condition never holds, so this waits the full 2.5 s, letting the second
				// unit's announcement arrive before the text is checked for the first address.
				PumpUntil(() => false, 2500);

				Assert.Equal("http://127.0.0.1/", text.Text);
				Assert.True(text.Visible);
				Assert.True(form.Controls["btnExit"].Visible);
			} finally {
				listener.Stop();
				form.Dispose();
			}
		}

		[Fact]
		public void ListenerReadsSerialModelAndAddress() {
			var listener = new Listener();
			try {
				var received = Collect(listener);
				listener.Start();
				Send(Packet("1234", "MODEL-A", "10.20.3.255"));
				Assert.True(PumpUntil(() => Count(received) == 1, 5000));

				// Serial "1234" is sent as bytes 0x12 0x34 and must read back as the same four hex
				// digits, and the space padding of the model and of each address part must be
				// gone.
				Assert.Equal("1234", received[0].SerialNumber);
				Assert.Equal("MODEL-A", received[0].ModelNumber);
				Assert.Equal("10.20.3.255", received[0].IPAddress);
			} finally {
				listener.Stop();
			}
		}

		public static IEnumerable<object[]> BadPackets() {
			var good = Packet("0BAD", "MODEL-A", "127.0.0.1");
			// One byte longer than the 58-byte frame, with the first 58 bytes valid, so only the
			// length check can reject it.
			var longPacket = new byte[59];
			Array.Copy(good, longPacket, 58);
			// ヘッダとエンドマークは BCC を合わせて、その確認だけで弾かれるようにする
			var header = (byte[])good.Clone();
			header[3] = (byte)'X';
			// The checksum is the XOR of bytes 1 to 56, so XORing in the old and the new byte
			// keeps it correct after the change.
			header[57] ^= (byte)('-' ^ 'X');
			var endMark = (byte[])good.Clone();
			endMark[56] = 4;
			endMark[57] ^= 3 ^ 4;
			var bcc = (byte[])good.Clone();
			// Inverting every bit leaves the checksum wrong and everything else valid.
			bcc[57] ^= 0xFF;
			yield return new object[] { "長さ", longPacket };
			yield return new object[] { "ヘッダ", header };
			yield return new object[] { "エンドマーク", endMark };
			yield return new object[] { "BCC", bcc };
			// BuildPacket writes "256" as given, so the frame and checksum are valid and only the
			// address check can reject it.
			yield return new object[] { "範囲外のアドレス", Packet("0BAD", "MODEL-A", "127.0.256.1") };
			yield return new object[] { "数でないアドレス", Packet("0BAD", "MODEL-A", "127.0.x.1") };
		}

		[Theory]
		[MemberData(nameof(BadPackets))]
		public void ListenerRejectsBadPacketsAndGoesOn(string fault, byte[] bad) {
			var listener = new Listener();
			try {
				var received = Collect(listener);
				listener.Start();
				Send(bad);
				Send(Packet("0600", "MODEL-A", "127.0.0.1"));
				Assert.True(PumpUntil(() => Count(received) > 0, 5000), fault);
				// The extra 300 ms gives any event raised late for the bad packet time to arrive,
				// so that it would be counted.
				PumpUntil(() => false, 300);

				Assert.Equal(1, Count(received));
				Assert.Equal("0600", received[0].SerialNumber);
			} finally {
				listener.Stop();
			}
		}

		[Fact]
		public void NotFoundShowsTheExitButtonAfterAboutSixteenSeconds() {
			using (var form = new SearchKPWL()) {
				form.Show();
				var exit = form.Controls["btnExit"];
				var watch = Stopwatch.StartNew();
				Assert.True(PumpUntil(() => exit.Visible, 25000));

				// No announcement is sent, so only the timer should show the button, between 14
				// and 20 s after the form is shown.
				Assert.InRange(watch.ElapsedMilliseconds, 14000, 20000);
				Assert.Equal("", form.Controls["txtResult1"].Text);
			}
		}

		[Fact]
		public void ExitButtonClosesTheForm() {
			using (var form = new SearchKPWL()) {
				var closed = false;
				form.FormClosed += (sender, e) => closed = true;
				form.Show();
				var exit = (Button)form.Controls["btnExit"];
				// PerformClick raises Click only when the button can be selected, which needs it
				// to be visible.
				exit.Visible = true;
				Application.DoEvents();
				exit.PerformClick();

				Assert.True(closed);
			}
		}

		[Fact]
		public void SensorsAreEqualOnlyWithTheSameAddressSerialAndModel() {
			var time = DateTime.Now;
			var sensor = new SmartSensor("127.0.0.1", "1234", "MODEL-A", time);
			var same = new SmartSensor("127.0.0.1", "1234", "MODEL-A", time.AddSeconds(1));

			Assert.True(sensor.Equals(same));
			// The two times differ by one second, so equality and the hash code ignore the
			// detection time.
			Assert.Equal(sensor.GetHashCode(), same.GetHashCode());
			Assert.False(sensor.Equals(new SmartSensor("127.0.0.2", "1234", "MODEL-A", time)));
			Assert.False(sensor.Equals(new SmartSensor("127.0.0.1", "1235", "MODEL-A", time)));
			Assert.False(sensor.Equals(new SmartSensor("127.0.0.1", "1234", "MODEL-B", time)));
			Assert.False(sensor.Equals((object)null));
		}
	}
}
