using System;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

namespace skins
{
	public partial class Form1 : System.Windows.Forms.Form
	{
        private Graphics Source_g;

        private Graphics Destination_g;

        private System.Windows.Forms.PictureBox PictureBox1;

        public virtual System.Windows.Forms.PictureBox picSrcPlEdit { get; set; }

        internal virtual System.Windows.Forms.Button Button1 { get; set; }

        #region " Windows Form Designer generated code "
        public Form1()
		{
            //This call is required by the Windows Form Designer.
            InitializeComponent();
		}

		//Form overrides dispose to clean up the component list.
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#region "Main"
		[STAThread()]public static void Main()
		{
			Application.Run(new Form1());
		}
		#endregion
		//Required by the Windows Form Designer
		private System.ComponentModel.IContainer components;
		
		//NOTE: The following procedure is required by the Windows Form Designer
		//It can be modified using the Windows Form Designer.
		//Do not modify it using the code editor.
		[DebuggerStepThrough()]private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
            this.picSrcPlEdit = new System.Windows.Forms.PictureBox();
            this.PictureBox1 = new System.Windows.Forms.PictureBox();
            this.Button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // picSrcPlEdit
            // 
            this.picSrcPlEdit.AccessibleRole = System.Windows.Forms.AccessibleRole.Default;
            this.picSrcPlEdit.BackColor = System.Drawing.SystemColors.Control;
            this.picSrcPlEdit.Cursor = System.Windows.Forms.Cursors.Default;
            this.picSrcPlEdit.ForeColor = System.Drawing.SystemColors.ControlText;
            this.picSrcPlEdit.Image = (System.Drawing.Bitmap)resources.GetObject("picSrcPlEdit.Image");
            this.picSrcPlEdit.Location = new System.Drawing.Point(448, 24);
            this.picSrcPlEdit.Name = "picSrcPlEdit";
            this.picSrcPlEdit.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.picSrcPlEdit.Size = new System.Drawing.Size(280, 186);
            this.picSrcPlEdit.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.picSrcPlEdit.TabIndex = 2;
            this.picSrcPlEdit.TabStop = false;
            this.picSrcPlEdit.Visible = false;
            // 
            // PictureBox1
            // 
            this.PictureBox1.Location = new System.Drawing.Point(16, 16);
            this.PictureBox1.Name = "PictureBox1";
            this.PictureBox1.Size = new System.Drawing.Size(360, 288);
            this.PictureBox1.TabIndex = 3;
            this.PictureBox1.TabStop = false;
            // 
            // Button1
            // 
            this.Button1.Location = new System.Drawing.Point(464, 224);
            this.Button1.Name = "Button1";
            this.Button1.Size = new System.Drawing.Size(224, 32);
            this.Button1.TabIndex = 4;
            this.Button1.Text = "Rita";
            this.Button1.Click += new System.EventHandler(this.Button1_Click);
            // 
            // Form1
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(832, 502);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.Button1,
                                                                          this.PictureBox1,
                                                                          this.picSrcPlEdit});
            this.Name = "Form1";
            this.Text = "Form1";
            this.ResumeLayout(false);

        }
		#endregion
		#region "Buttons"
        private void Button1_Click(object sender, System.EventArgs e)
        {
            int columns = 5;
            int rows = 10;

            // Fixed width is 25 + 125 + 150 - 25, so the bottom pieces meet exactly; with columns = 5
            // the width is 400.
            this.PictureBox1.Width = (columns * 25) + 275;
            // A 20 px title strip, a 29 px strip per row and a 38 px bottom strip; with rows = 10 the
            // height is 348.
            this.PictureBox1.Height = (rows * 29) + 20 + 38;

            int srcX = 0;
            int srcY = 0;

            SetImage(this.PictureBox1, 0, 0, 25, 20, this.picSrcPlEdit, ref srcX, ref srcY);
            srcX = 153; srcY = 0;
            SetImage(this.PictureBox1, this.PictureBox1.Width - 25, 0, 25, 20, this.picSrcPlEdit, ref srcX, ref srcY);

            for (int r = 1; r <= rows; r++)
            {
                // Source coordinates are passed by ref, so they are set again before every call
                // rather than reused.
                srcX = 0; srcY = 42;
                // Side rows start below the title strip, and the last one ends at Height - 38,
                // where the bottom strip begins.
                SetImage(this.PictureBox1, 0, 20 + (r - 1) * 29, 25, 29, this.picSrcPlEdit, ref srcX, ref srcY);
                srcX = 26; srcY = 42;
                SetImage(this.PictureBox1, this.PictureBox1.Width - 25, 20 + (r - 1) * 29, 25, 29, this.picSrcPlEdit, ref srcX, ref srcY);
            }

            for (int l = 1; l <= columns; l++)
            {
                srcX = 179; srcY = 0;
                // Middle bottom tiles run from x = 125 up to Width - 150, filling the gap between
                // the two bottom end pieces.
                SetImage(this.PictureBox1, 100 + (l * 25), this.PictureBox1.Height - 38, 25, 38, this.picSrcPlEdit, ref srcX, ref srcY);

            }

            // columns + 9 tiles cover x = 25 up to Width - 25, the span between the two top corners.
            for (int l = 1; l <= columns + 9; l++)
            {
                srcX = 127; srcY = 0;
                SetImage(this.PictureBox1, l * 25, 0, 25, 20, this.picSrcPlEdit, ref srcX, ref srcY);

            }

            srcX = 0; srcY = 72;
            SetImage(this.PictureBox1, 0, this.PictureBox1.Height - 38, 125, 38, this.picSrcPlEdit, ref srcX, ref srcY);
            srcX = 126; srcY = 72;
            SetImage(this.PictureBox1, this.PictureBox1.Width - 150, this.PictureBox1.Height - 38, 150, 38, this.picSrcPlEdit, ref srcX, ref srcY);
            srcX = 26; srcY = 0;
            // The title is drawn last so it lies over the top tiles, centred at 150 for a width of
            // 400.
            SetImage(this.PictureBox1, (int)Math.Round(this.PictureBox1.Width / 2.0 - 50), 0, 100, 20, this.picSrcPlEdit, ref srcX, ref srcY);
        }

        // Copies the w x h block at (srcX, srcY) of src's picture onto dest's picture at (x, y). dest keeps
        // one bitmap of its own size, made anew when it has none or was resized, so the pieces add up.
        private void SetImage(System.Windows.Forms.PictureBox dest, int x, int y, int w, int h, System.Windows.Forms.PictureBox src, ref int srcX, ref int srcY)
        {
            if (dest.Image == null || dest.Image.Size != dest.Size)
            {
                dest.Image = new Bitmap(dest.Width, dest.Height);
                this.Destination_g = Graphics.FromImage(dest.Image);
            }
            this.Destination_g.DrawImage(src.Image, new Rectangle(x, y, w, h), new Rectangle(srcX, srcY, w, h), GraphicsUnit.Pixel);
            dest.Invalidate();
        }
		#endregion
	}
}
