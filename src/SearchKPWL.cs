/*
 * A window that shows search progress. AddSensor, called from the receive thread, records the
 * first detected sensor and opens its address in the browser. A 1000 ms Forms timer copies that
 * state to the controls on the UI thread. If no sensor has arrived after 16 ticks, the status
 * turns to not-found and the exit button appears. A sensor that arrives later still switches the
 * display to found.
 */
namespace SearchKPWL {
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Diagnostics;

    public class SearchKPWL : System.Windows.Forms.Form 	{

		/// <summary>
		/// Starts as the searching text; the display changes only for the two values compared in
		/// timer1_Tick.
		/// </summary>
		private string SearchStatus = "検索中．．．";

		private string SensorUrl = "";

		private bool SearchDone = false;

		private string IP = "";

		/// <summary>
		/// Counts ticks without a sensor; nothing resets it, so it keeps rising past the limit.
		/// </summary>
		private int TimeOut = 0;

		// AddSensor and timer1_Tick both write the fields above, on two threads.
		private readonly object sync = new object();
		
		
		public  SearchKPWL() 	{
			InitializeComponent();

			// Kept hidden until the timer shows them.
			lblSearchDone.Visible = false;
			txtResult1.Visible = false;
			btnExit.Visible = false;

		}

		/// <summary>
		/// Runs on the listener's receive thread, so it only sets fields, under the lock that the
		/// timer takes, and the timer copies them to the controls. Only the first announcement opens
		/// the browser; later ones are ignored.
		/// </summary>
		public void  AddSensor(SmartSensor smartSensor) 	{
			lock (sync) {
				if (SearchDone == false )	{
					SearchDone = true;
					SearchStatus = "検出";
					IP = smartSensor.IPAddress;
					SensorUrl = "http://" + smartSensor.IPAddress + "/";
					System.Diagnostics.Process.Start("http://" + IP + "/");
				}
			}
		}

		/// <summary>
		/// Ticks every 1000 ms. SensorUrl stays empty until a unit is found, so "not found" appears
		/// on the 16th empty tick, about 16 seconds in.
		/// </summary>
		private void  timer1_Tick(object sender, System.EventArgs e) 	{
			lock (sync) {
				if (SensorUrl == "") {
					TimeOut++;
					if (TimeOut > 15 )	{
						SearchStatus = "未検出";
						// SensorUrl stays empty, so later ticks keep counting and keep the
						// not-found status.
						SensorUrl = "";
						btnExit.Visible = true;
					}
				}
			}

			if (SearchDone == true )	{
				lblSearchDone.Visible = true;
				lblSearch.Visible = false;
				txtResult1.Visible = true;
				btnExit.Visible = true;
			}

			// Checked on every tick, so the found image replaces the not-found one if a sensor
			// arrives after the timeout.
			if (SearchStatus == "検出")	{
				lblResult1.Image = global::SearchKPWL.Properties.Resources.SearchKPWL_見付かりました;
				lblResult2.Visible = false;
				lblResult3.Visible = true;
			}	else if (SearchStatus == "未検出") {
				lblResult1.Image = global::SearchKPWL.Properties.Resources.SearchKPWL_見付かりませんでした;
				lblResult2.Visible = false;
			}

			// Stays empty until a sensor is found, then shows its URL.
			txtResult1.Text = SensorUrl;

		}

		private void  btnExit_Click(object sender, System.EventArgs e) 	{
			Close();
		}

		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// components owns timer1, so disposing it also stops the ticks.
		/// </summary>
		protected override  void  Dispose(bool disposing)	{
			if (disposing && components != null)	{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Label lblResult1;
		private System.Windows.Forms.Label lblSearch;
		private System.Windows.Forms.Label lblSearchDone;
		private System.Windows.Forms.Button btnExit;
		private System.Windows.Forms.TextBox txtResult1;
		private System.Windows.Forms.Label lblResult2;
		private System.Windows.Forms.Label lblResult3;

		private void  InitializeComponent() 	{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof(SearchKPWL) );
			this.timer1 = new System.Windows.Forms.Timer(components);
			this.txtResult1 = new System.Windows.Forms.TextBox();
			this.lblResult3 = new System.Windows.Forms.Label();
			this.lblResult2 = new System.Windows.Forms.Label();
			this.btnExit = new System.Windows.Forms.Button();
			this.lblSearchDone = new System.Windows.Forms.Label();
			this.lblSearch = new System.Windows.Forms.Label();
			this.lblResult1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 1000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// txtResult1
			// 
			this.txtResult1.BackColor = System.Drawing.Color.MintCream;
			this.txtResult1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.txtResult1.Font = new System.Drawing.Font("ＭＳ ゴシック", 24F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.txtResult1.Location = new System.Drawing.Point(170, 140);
			this.txtResult1.Name = "txtResult1";
			this.txtResult1.ReadOnly = true;
			this.txtResult1.Size = new System.Drawing.Size(498, 32);
			this.txtResult1.TabIndex = 6;
			// 
			// lblResult3
			// 
			this.lblResult3.Font = new System.Drawing.Font("ＭＳ ゴシック", 27.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.lblResult3.Image = global::SearchKPWL.Properties.Resources.SearchKPWL_メッセージ;
			this.lblResult3.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.lblResult3.Location = new System.Drawing.Point(151, 89);
			this.lblResult3.Name = "lblResult3";
			this.lblResult3.Size = new System.Drawing.Size(424, 48);
			this.lblResult3.TabIndex = 8;
			this.lblResult3.Visible = false;
			// 
			// lblResult2
			// 
			this.lblResult2.Font = new System.Drawing.Font("ＭＳ ゴシック", 27.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.lblResult2.Image = global::SearchKPWL.Properties.Resources.SearchKPWL_点点点;
			this.lblResult2.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.lblResult2.Location = new System.Drawing.Point(268, 42);
			this.lblResult2.Name = "lblResult2";
			this.lblResult2.Size = new System.Drawing.Size(321, 54);
			this.lblResult2.TabIndex = 7;
			// 
			// btnExit
			// 
			this.btnExit.Image = global::SearchKPWL.Properties.Resources.SearchKPWL_終了ボタン;
			this.btnExit.Location = new System.Drawing.Point(676, 109);
			this.btnExit.Name = "btnExit";
			this.btnExit.Size = new System.Drawing.Size(91, 61);
			this.btnExit.TabIndex = 5;
			this.btnExit.UseVisualStyleBackColor = true;
			this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
			// 
			// lblSearchDone
			// 
			this.lblSearchDone.Image = global::SearchKPWL.Properties.Resources.SearchKPWL_Search_Done;
			this.lblSearchDone.Location = new System.Drawing.Point(20, 10);
			this.lblSearchDone.Name = "lblSearchDone";
			this.lblSearchDone.Size = new System.Drawing.Size(119, 169);
			this.lblSearchDone.TabIndex = 4;
			// 
			// lblSearch
			// 
			this.lblSearch.Image = global::SearchKPWL.Properties.Resources.SearchKPWL_Search;
			this.lblSearch.Location = new System.Drawing.Point(20, 10);
			this.lblSearch.Name = "lblSearch";
			this.lblSearch.Size = new System.Drawing.Size(119, 169);
			this.lblSearch.TabIndex = 3;
			// 
			// lblResult1
			// 
			this.lblResult1.Font = new System.Drawing.Font("ＭＳ ゴシック", 27.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.lblResult1.Image = global::SearchKPWL.Properties.Resources.SearchKPWL_検索中;
			this.lblResult1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.lblResult1.Location = new System.Drawing.Point(151, 42);
			this.lblResult1.Name = "lblResult1";
			this.lblResult1.Size = new System.Drawing.Size(517, 54);
			this.lblResult1.TabIndex = 2;
			// 
			// SearchKPWL
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.MintCream;
			this.ClientSize = new System.Drawing.Size(785, 197);
			this.Controls.Add(this.lblResult3);
			this.Controls.Add(this.lblResult2);
			this.Controls.Add(this.txtResult1);
			this.Controls.Add(this.btnExit);
			this.Controls.Add(this.lblSearchDone);
			this.Controls.Add(this.lblSearch);
			this.Controls.Add(this.lblResult1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SearchKPWL";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "WLファインダー  Ver. 1.0.0";
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
