namespace CysaRia
{
    partial class FullScreenBlockerForm
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label titleLabel;
        private System.Windows.Forms.Label messageLabel;
        private System.Windows.Forms.Button switchUsersButton;
        private System.Windows.Forms.Button buttonGetMoreTime;
        private System.Windows.Forms.Label labelRequestSent;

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
            this.titleLabel = new System.Windows.Forms.Label();
            this.messageLabel = new System.Windows.Forms.Label();
            this.switchUsersButton = new System.Windows.Forms.Button();
            this.buttonGetMoreTime = new System.Windows.Forms.Button();
            this.labelRequestSent = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // titleLabel
            // 
            this.titleLabel.AutoSize = true;
            this.titleLabel.Font = new System.Drawing.Font("Segoe UI", 36F, System.Drawing.FontStyle.Bold);
            this.titleLabel.ForeColor = System.Drawing.Color.White;
            this.titleLabel.Location = new System.Drawing.Point(50, 49);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new System.Drawing.Size(258, 65);
            this.titleLabel.TabIndex = 0;
            this.titleLabel.Text = "Time's up!";
            // 
            // messageLabel
            // 
            this.messageLabel.AutoSize = true;
            this.messageLabel.Font = new System.Drawing.Font("Segoe UI", 14F);
            this.messageLabel.ForeColor = System.Drawing.Color.White;
            this.messageLabel.Location = new System.Drawing.Point(56, 131);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(927, 75);
            this.messageLabel.TabIndex = 1;
            this.messageLabel.Text = "You've used all of your allowed PC time for today.\n\nCome back at 00:00 on 04/03/2013, or ask a parent for more time. You have used the PC for 15 minutes today.";
            // 
            // switchUsersButton
            // 
            this.switchUsersButton.AutoSize = true;
            this.switchUsersButton.BackColor = System.Drawing.Color.Transparent;
            this.switchUsersButton.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.switchUsersButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.switchUsersButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.switchUsersButton.ForeColor = System.Drawing.Color.White;
            this.switchUsersButton.Location = new System.Drawing.Point(61, 319);
            this.switchUsersButton.Name = "switchUsersButton";
            this.switchUsersButton.Size = new System.Drawing.Size(209, 50);
            this.switchUsersButton.TabIndex = 2;
            this.switchUsersButton.Text = "Switch users or turn off PC";
            this.switchUsersButton.UseVisualStyleBackColor = false;
            this.switchUsersButton.Click += new System.EventHandler(this.switchUsersButton_Click);
            // 
            // buttonGetMoreTime
            // 
            this.buttonGetMoreTime.AutoSize = true;
            this.buttonGetMoreTime.BackColor = System.Drawing.Color.Transparent;
            this.buttonGetMoreTime.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.buttonGetMoreTime.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonGetMoreTime.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonGetMoreTime.ForeColor = System.Drawing.Color.White;
            this.buttonGetMoreTime.Location = new System.Drawing.Point(339, 319);
            this.buttonGetMoreTime.Name = "buttonGetMoreTime";
            this.buttonGetMoreTime.Size = new System.Drawing.Size(209, 50);
            this.buttonGetMoreTime.TabIndex = 2;
            this.buttonGetMoreTime.Text = "Get more time";
            this.buttonGetMoreTime.UseVisualStyleBackColor = false;
            this.buttonGetMoreTime.Click += new System.EventHandler(this.buttonGetMoreTime_Click);
            // 
            // labelRequestSent
            // 
            this.labelRequestSent.AutoSize = true;
            this.labelRequestSent.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.labelRequestSent.ForeColor = System.Drawing.Color.LightGreen;
            this.labelRequestSent.Location = new System.Drawing.Point(57, 424);
            this.labelRequestSent.Name = "labelRequestSent";
            this.labelRequestSent.Size = new System.Drawing.Size(219, 21);
            this.labelRequestSent.TabIndex = 3;
            this.labelRequestSent.Text = "🕒😊 Request sent to parent!";
            this.labelRequestSent.Visible = false;
            // 
            // FullScreenBlockerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(75, 0, 130);
            this.ClientSize = new System.Drawing.Size(1116, 622);
            this.Controls.Add(this.titleLabel);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.buttonGetMoreTime);
            this.Controls.Add(this.switchUsersButton);
            this.Controls.Add(this.labelRequestSent);
            this.Name = "FullScreenBlockerForm";
            this.Text = "FullScreenBlockerForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FullScreenBlockerForm_FormClosing);
            this.Load += new System.EventHandler(this.FullScreenBlockerForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
