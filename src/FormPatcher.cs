/*
 * Shows a window with a read-only status box and a hidden button, then runs the supplied patch
 * routine on a background task once the window is first displayed. The routine reports through
 * AddLineToStatus and reveals the button through ShowCloseButton, and both marshal onto the UI
 * thread with Invoke. A click closes the form, then calls the close callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace Patcher
{
    public class FormPatcher : Form
    {
        /// <summary>
        /// Without type arguments, Action inside this class means this parameterless delegate,
        /// which the Invoke casts below use; Action&lt;string&gt; still means the generic System
        /// type.
        /// </summary>
        public delegate void Action();
        public delegate void StringDelegate(string line);
        public delegate void FormAction(Action<string> printLine, Action<string> showButton);


        private FormAction _PatchMethod;
        public object PathMethod { get; private set; }

        private Action _OnClose;

        private System.ComponentModel.IContainer components;
        private Button btnEnd;
        private TextBox txtStatus;

        public FormPatcher(FormAction runPatchProcess, Action onClose)
        {
            _PatchMethod += runPatchProcess;
            _OnClose += onClose;
            
            InitializeComponent();
            Shown += FormPatcher_Shown;
        }
        
        private void FormPatcher_Shown(object sender, EventArgs e)
        {
            // The routine runs off the UI thread so the window keeps painting while it blocks,
            // which is why its callbacks go through Invoke.
            Task t = new Task(() =>
            {
                _PatchMethod
                (
                    AddLineToStatus,
                    ShowCloseButton
                );
            });
            t.Start();
        }

        
        private void AddLineToStatus(string line)
        {
            // The length is read on the UI thread; a line break is prepended only when text
            // already exists, so the first line has no blank line above it.
            if ((int)txtStatus.Invoke((Func<int>)(() => txtStatus.Text.Length)) > 0)
            {
                txtStatus.Invoke((Action)(() => { txtStatus.AppendText("\r\n" + line); }));
            }
            else
            {
                txtStatus.Invoke((Action)(() => { txtStatus.AppendText(line); }));
            }

            Thread.Sleep(1);
        }

        private void ShowCloseButton(string caption)
        {
            Invoke((Action)(() =>
            {
                btnEnd.Text = caption;
                btnEnd.Visible = true;
            }));
        }

        private void BtnEnd_Click(object sender, EventArgs e)
        {
            Close();

            _OnClose?.Invoke();
        }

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
            btnEnd = new Button();
            txtStatus = new TextBox();
            SuspendLayout();
            // 
            // btnEnd
            // 
            btnEnd.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            btnEnd.Location = new System.Drawing.Point(422, 404);
            btnEnd.Margin = new Padding(6, 6, 6, 6);
            btnEnd.Name = "btnEnd";
            btnEnd.Size = new System.Drawing.Size(282, 62);
            btnEnd.TabIndex = 1;
            btnEnd.Text = "Continue";
            btnEnd.UseVisualStyleBackColor = true;
            btnEnd.Visible = false;
            btnEnd.Click += BtnEnd_Click;
            // 
            // txtStatus
            // 
            txtStatus.Cursor = Cursors.Arrow;
            txtStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            txtStatus.Location = new System.Drawing.Point(24, 23);
            txtStatus.Margin = new Padding(6, 6, 6, 6);
            txtStatus.Multiline = true;
            txtStatus.Name = "txtStatus";
            txtStatus.ReadOnly = true;
            txtStatus.ScrollBars = ScrollBars.Vertical;
            txtStatus.Size = new System.Drawing.Size(1042, 366);
            txtStatus.TabIndex = 2;
            // 
            // FormPatcher
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1094, 488);
            Controls.Add(txtStatus);
            Controls.Add(btnEnd);
            FormBorderStyle = FormBorderStyle.Fixed3D;
            Margin = new Padding(6, 6, 6, 6);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormPatcher";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "MedievaLands Patcher";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
