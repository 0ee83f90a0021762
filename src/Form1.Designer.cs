namespace WindowsClient
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.WindowText = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // WindowText
            // 
            this.WindowText.AutoSize = true;
            this.WindowText.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.WindowText.ForeColor = System.Drawing.Color.LawnGreen;
            this.WindowText.Location = new System.Drawing.Point(12, 9);
            this.WindowText.Name = "WindowText";
            this.WindowText.Size = new System.Drawing.Size(0, 16);
            this.WindowText.TabIndex = 0;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(752, 489);
            this.Controls.Add(this.WindowText);
            this.Name = "Form1";
            this.Text = "Приложение опроса сайта";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
