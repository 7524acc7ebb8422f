/*
 * Works like the standard MessageBox, but from static methods. Every Show overload rebuilds a
 * fresh form through BuildMessageBox, sets the message, adds a button set and calls ShowDialog. It
 * then returns the DialogResult that the clicked button stored. All widgets are static fields, so
 * each call overwrites the previous call's controls. Icons are pulled from shell32.dll by index.
 * The icon overload also beeps and grows the form to fit the text. The yes/no captions are static
 * and go back to their defaults after the custom-caption overload.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace WordCount
{
    /// <summary>
    /// Replacement for the standard MessageBox with selectable button sets,
    /// custom yes/no texts and icons taken from shell32.dll.
    /// </summary>
    public class MsgBox : System.Windows.Forms.Form
    {
        /// <summary>
        /// Handle buffers that ExtractIconEx fills once with up to 250 large and small icons;
        /// IconStatements reads fixed slots from largeIcon.
        /// </summary>
        private static nint[] largeIcon;
        private static nint[] smallIcon;
        /// <summary>
        /// The form currently being built or shown. BuildMessageBox replaces it, and each button
        /// handler closes it.
        /// </summary>
        private static MsgBox newMessageBox;
        private static System.Windows.Forms.Label frmMessage;
        private static System.Windows.Forms.PictureBox pIcon;
        private static System.Windows.Forms.FlowLayoutPanel flpButtons;
        private static System.Drawing.Icon frmIcon;
        private static System.Windows.Forms.Button btnOK;
        private static System.Windows.Forms.Button btnAbort;
        private static System.Windows.Forms.Button btnRetry;
        private static System.Windows.Forms.Button btnIgnore;
        private static System.Windows.Forms.Button btnCancel;
        private static System.Windows.Forms.Button btnYes;
        private static System.Windows.Forms.Button btnNo;
        /// <summary>
        /// Each button handler writes this just before closing the form, and Show reads it once
        /// ShowDialog has returned. BuildMessageBox resets it to Cancel, which is what a box closed
        /// from its title bar returns.
        /// </summary>
        private static System.Windows.Forms.DialogResult CYReturnButton;

        /// <summary>
        /// These captions are read when the Yes and No buttons are created. The six-argument Show
        /// swaps in custom text only for its own call.
        /// </summary>
        private static string yesText = "是";
        private static string noText = "否";

        /// <summary>
        /// Each value names one button combination, which ButtonStatements turns into buttons.
        /// </summary>
        public enum MyButtons : int
        {
            AbortRetryIgnore = 0,
            OK = 1,
            OKCancel = 2,
            RetryCancel = 3,
            YesNo = 4,
            YesNoCancel = 5
        }

        /// <summary>
        /// Each value maps to one fixed slot of largeIcon in IconStatements, plus a beep type.
        /// </summary>
        public enum MyIcon : int
        {
            Error = 0,
            Explorer = 1,
            Find = 2,
            Information = 3,
            Mail = 4,
            Media = 5,
            Print = 6,
            Question = 7,
            RecycleBinEmpty = 8,
            RecycleBinFull = 9,
            Stop = 10,
            User = 11,
            Warning = 12
        }

        /// <summary>
        /// Plays a system beep sound of the given type and returns
        /// whether the sound was played.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool MessageBeep(uint type);
        /// <summary>
        /// 将指定 EXE 文件或 DLL 文件中的图标和小图标提取出来
        /// </summary>
        /// <param name="libName">EXE或DLL文件名</param>
        /// <param name="iconIndex">图标和小图标在文件中的起始位置，该值是索引值 不是资源ID</param>
        /// <param name="largeIcon">保存图标对象</param>
        /// <param name="smallIcon">保存小图标对象</param>
        /// <param name="nIcons">提取的数量</param>
        /// <returns>成功提取图标数量</returns>
        [DllImport("Shell32.dll")]
        public extern static int ExtractIconEx(string libName, int iconIndex, nint[] largeIcon, nint[] smallIcon, int nIcons);

        /// <summary>
        /// The outer table has a message row that fills the space and a 50-pixel button row. The
        /// inner three-column table holds the icon in 50 px, the message at 100% and a fixed 20x20
        /// label in a 30 px column.
        /// </summary>
        private static void BuildMessageBox(string title)
        {
            newMessageBox = new MsgBox();
            CYReturnButton = DialogResult.Cancel;
            newMessageBox.Text = title;
            newMessageBox.Size = new System.Drawing.Size(400, 150);
            newMessageBox.StartPosition = FormStartPosition.CenterScreen;
            newMessageBox.FormBorderStyle = FormBorderStyle.FixedDialog;
            newMessageBox.MaximizeBox = newMessageBox.MinimizeBox = false;
            System.Windows.Forms.TableLayoutPanel tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            tableLayoutPanel.RowCount = 2;
            tableLayoutPanel.ColumnCount = 0;
            tableLayoutPanel.Dock = DockStyle.Fill;

            tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
            tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50f));

            tableLayoutPanel.Padding = new System.Windows.Forms.Padding(2, 5, 2, 2);
            frmMessage = new System.Windows.Forms.Label();
            frmMessage.Dock = DockStyle.Fill;
            frmMessage.TextAlign = ContentAlignment.MiddleCenter;

            System.Windows.Forms.Label spacer = new System.Windows.Forms.Label();
            spacer.Size = spacer.MinimumSize = spacer.MaximumSize = new System.Drawing.Size(20, 20);
            spacer.Dock = DockStyle.Fill;


            System.Windows.Forms.TableLayoutPanel locationLayout = new System.Windows.Forms.TableLayoutPanel();
            locationLayout.Dock = DockStyle.Fill;
            locationLayout.ColumnCount = 3;
            locationLayout.RowCount = 0;

            locationLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 50));
            locationLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));

            locationLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 30));
            locationLayout.Padding = new System.Windows.Forms.Padding(4, 5, 4, 4);

            pIcon = new System.Windows.Forms.PictureBox();
            // The icons are extracted on the first build only and kept for every later Show.
            if (largeIcon == null)
            {
                largeIcon = new nint[250];
                smallIcon = new nint[250];
                ExtractIconEx("shell32.dll", 0, largeIcon, smallIcon, 250);
            }

            flpButtons = new System.Windows.Forms.FlowLayoutPanel();
            // With right-to-left flow the first button added sits at the right edge.
            // ButtonStatements therefore adds buttons in reverse reading order: YesNoCancel adds
            // Cancel, No, Yes, which shows as Yes, No, Cancel from left to right.
            flpButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpButtons.Padding = new System.Windows.Forms.Padding(0, 5, 5, 0);
            flpButtons.Dock = DockStyle.Fill;
            flpButtons.BackColor = Color.FromArgb(240, 240, 240);
            
            locationLayout.Controls.Add(pIcon);
            locationLayout.Controls.Add(frmMessage);
            locationLayout.Controls.Add(spacer);
            tableLayoutPanel.Controls.Add(locationLayout);
            tableLayoutPanel.Controls.Add(flpButtons);
            newMessageBox.Controls.Add(tableLayoutPanel);
        }

        public static DialogResult Show(string Message)
        {
            // Both short overloads show only an OK button and no icon, and this one also leaves
            // the title empty.
            BuildMessageBox("");
            frmMessage.Text = Message;
            ShowOKButton();
            newMessageBox.ShowDialog();
            newMessageBox.Dispose();
            return CYReturnButton;
        }

        public static DialogResult Show(string Message, string Title)
        {
            BuildMessageBox(Title);
            frmMessage.Text = Message;
            ShowOKButton();
            newMessageBox.ShowDialog();
            newMessageBox.Dispose();
            return CYReturnButton;
        }

        public static DialogResult Show(string Message, string Title, MyButtons MButtons)
        {
            BuildMessageBox(Title);
            frmMessage.Text = Message;
            ButtonStatements(MButtons);
            newMessageBox.ShowDialog();
            newMessageBox.Dispose();
            return CYReturnButton;
        }

        public static DialogResult Show(string Message, string Title, MyButtons MButtons, MyIcon MIcon)
        {
            BuildMessageBox(Title);
            frmMessage.Text = Message;
            ButtonStatements(MButtons);
            IconStatements(MIcon);
            // The extracted icon is scaled to a 38x38 bitmap for the picture box. FitToMessage
            // runs after the text is set because it measures frmMessage.Text.
            pIcon.Image = new System.Drawing.Bitmap(frmIcon.ToBitmap(), 38, 38);
            FitToMessage();
            newMessageBox.ShowDialog();
            newMessageBox.Dispose();
            return CYReturnButton;
        }

        public static DialogResult Show(string Message, string Title, MyButtons MButtons, MyIcon MIcon, string yesButtonText, string noButtonText)
        {
            yesText = yesButtonText;
            noText = noButtonText;
            // The finally block restores the default captions even if Show throws, so later YesNo
            // boxes show the defaults again.
            try
            {
                return Show(Message, Title, MButtons, MIcon);
            }
            finally
            {
                yesText = "是";
                noText = "否";
            }
        }

        // frmMessage (Label) 没设固定 Size，长文本可能显示不全，所以这里按实际渲染量反算高度
        private static void FitToMessage() {
            try {
                // 客户区可用宽度 = 总宽 - icon列50 - 按钮列30 - 左右Padding(2+2+4+4) = 总宽 - 92
                int txtWidth = newMessageBox.ClientSize.Width - 50 - 30 - 12;
                // The floor of 80 keeps the wrap width positive when the client area is narrow.
                if (txtWidth < 80) txtWidth = 80;

                int measured = 0;
                string msg = frmMessage.Text ?? "";
                // CRLF is first folded to LF, so each logical line is measured on its own with
                // word wrap at txtWidth, and the heights are added together.
                string[] lines = msg.Replace("\r\n", "\n").Split('\n');
                for (int i = 0; i < lines.Length; i++) {
                    // An empty line is measured as a single space, so a blank line still counts
                    // one line height.
                    System.Drawing.Size lineSize = TextRenderer.MeasureText(
                        lines[i].Length == 0 ? " " : lines[i], frmMessage.Font,
                        new System.Drawing.Size(txtWidth, 10000), TextFormatFlags.WordBreak);
                    measured += lineSize.Height;
                }

                int availHeight = newMessageBox.ClientSize.Height - 50 - 18;  // 按钮区50 + 纵向Padding等约18
                // The form only grows and never shrinks. For example, measured text of 120 with 70
                // pixels available gives needHeight 130, so the form grows by 60.
                int needHeight = measured + 10;
                if (needHeight > availHeight)
                    newMessageBox.Height += (needHeight - availHeight);
            } catch {
                // 只为适配高度，失败就维持原高度，不影响对话框弹出
            }
        }

        /// <summary>
        /// Each handler stores its result and closes the form, which lets
        /// ShowDialog in Show return.
        /// </summary>
        private static void btnOK_Click(object sender, EventArgs e)
        {
            CYReturnButton = DialogResult.OK;
            newMessageBox.Close();
        }

        private static void btnAbort_Click(object sender, EventArgs e)
        {
            CYReturnButton = DialogResult.Abort;
            newMessageBox.Close();
        }

        private static void btnRetry_Click(object sender, EventArgs e)
        {
            CYReturnButton = DialogResult.Retry;
            newMessageBox.Close();
        }

        private static void btnIgnore_Click(object sender, EventArgs e)
        {
            CYReturnButton = DialogResult.Ignore;
            newMessageBox.Close();
        }

        private static void btnCancel_Click(object sender, EventArgs e)
        {
            CYReturnButton = DialogResult.Cancel;
            newMessageBox.Close();
        }

        private static void btnYes_Click(object sender, EventArgs e)
        {
            CYReturnButton = DialogResult.Yes;
            newMessageBox.Close();
        }

        private static void btnNo_Click(object sender, EventArgs e)
        {
            CYReturnButton = DialogResult.No;
            newMessageBox.Close();
        }

        /// <summary>
        /// Used directly by the one- and two-argument Show, and by ButtonStatements for OK and
        /// OKCancel.
        /// </summary>
        private static void ShowOKButton()
        {
            btnOK = new System.Windows.Forms.Button();
            btnOK.Text = "确定"; btnOK.Click += new EventHandler(btnOK_Click);
            flpButtons.Controls.Add(btnOK);
        }

        private static void ShowAbortButton()
        {
            btnAbort = new System.Windows.Forms.Button();
            btnAbort.Text = "终止";
            btnAbort.Click += new EventHandler(btnAbort_Click);
            flpButtons.Controls.Add(btnAbort);
        }

        private static void ShowRetryButton()
        {
            btnRetry = new System.Windows.Forms.Button();
            btnRetry.Text = "重试";
            btnRetry.Click += new EventHandler(btnRetry_Click);
            flpButtons.Controls.Add(btnRetry);
        }

        private static void ShowIgnoreButton()
        {
            btnIgnore = new System.Windows.Forms.Button();
            btnIgnore.Text = "忽略";
            btnIgnore.Click += new EventHandler(btnIgnore_Click);
            flpButtons.Controls.Add(btnIgnore);
        }

        private static void ShowCancelButton()
        {
            btnCancel = new System.Windows.Forms.Button();
            btnCancel.Text = "取消";
            btnCancel.Click += new EventHandler(btnCancel_Click);
            flpButtons.Controls.Add(btnCancel);
        }

        private static void ShowYesButton()
        {
            btnYes = new System.Windows.Forms.Button();
            // The caption is copied when the button is created, so yesText has to be set before
            // ButtonStatements runs, which the six-argument Show does.
            btnYes.Text = yesText;
            btnYes.Click += new EventHandler(btnYes_Click);
            flpButtons.Controls.Add(btnYes);
        }

        private static void ShowNoButton()
        {
            btnNo = new System.Windows.Forms.Button();
            btnNo.Text = noText;
            btnNo.Click += new EventHandler(btnNo_Click);
            flpButtons.Controls.Add(btnNo);
        }

        /// <summary>
        /// Separate ifs, but each enum value matches at most one block; a value outside the enum
        /// adds no buttons.
        /// </summary>
        private static void ButtonStatements(MyButtons MButtons)
        {
            if (MButtons == MyButtons.AbortRetryIgnore)
            {
                ShowIgnoreButton();
                ShowRetryButton();
                ShowAbortButton();
            }
            if (MButtons == MyButtons.OK)
            {
                ShowOKButton();
            }
            if (MButtons == MyButtons.OKCancel)
            {
                ShowCancelButton();
                ShowOKButton();
            }
            if (MButtons == MyButtons.RetryCancel)
            {
                ShowCancelButton();
                ShowRetryButton();
            }
            if (MButtons == MyButtons.YesNo)
            {
                ShowNoButton();
                ShowYesButton();
            }
            if (MButtons == MyButtons.YesNoCancel)
            {
                ShowCancelButton();
                ShowNoButton();
                ShowYesButton();
            }
        }

        /// <summary>
        /// Each value plays a beep and wraps one extracted handle as frmIcon. Error passes 0x10
        /// (MB_ICONHAND) and Warning 0x30 (MB_ICONEXCLAMATION) to MessageBeep, and all the others
        /// pass 0. A value outside the enum sets no icon and plays no beep, so frmIcon keeps its
        /// earlier value.
        /// </summary>
        private static void IconStatements(MyIcon MIcon)
        {
            if (MIcon == MyIcon.Error)
            {
                MessageBeep(0x10);
                frmIcon = Icon.FromHandle(largeIcon[109]);
            }
            if (MIcon == MyIcon.Explorer)
            {
                MessageBeep(0x0);
                frmIcon = Icon.FromHandle(largeIcon[220]);
            }
            if (MIcon == MyIcon.Find)
            {
                MessageBeep(0x0);
                frmIcon = Icon.FromHandle(largeIcon[22]);
            }
            if (MIcon == MyIcon.Information)
            {
                MessageBeep(0x0);
                frmIcon = Icon.FromHandle(largeIcon[221]);
            }
            if (MIcon == MyIcon.Mail)
            {
                MessageBeep(0x0);
                frmIcon = Icon.FromHandle(largeIcon[156]);
            }
            if (MIcon == MyIcon.Media)
            {
                MessageBeep(0x0);
                frmIcon = Icon.FromHandle(largeIcon[116]);
            }
            if (MIcon == MyIcon.Print)
            {
                MessageBeep(0x0);
                frmIcon = Icon.FromHandle(largeIcon[136]);
            }
            if (MIcon == MyIcon.Question)
            {
                MessageBeep(0x0);
                frmIcon = Icon.FromHandle(largeIcon[23]);
            }
            if (MIcon == MyIcon.RecycleBinEmpty)
            {
                MessageBeep(0x0);
                frmIcon = Icon.FromHandle(largeIcon[31]);
            }
            if (MIcon == MyIcon.RecycleBinFull)
            {
                MessageBeep(0x0);
                frmIcon = Icon.FromHandle(largeIcon[32]);
            }
            if (MIcon == MyIcon.Stop)
            {
                MessageBeep(0x0);
                frmIcon = Icon.FromHandle(largeIcon[27]);
            }
            if (MIcon == MyIcon.User)
            {
                MessageBeep(0x0);
                frmIcon = Icon.FromHandle(largeIcon[170]);
            }
            if (MIcon == MyIcon.Warning)
            {
                MessageBeep(0x30);
                frmIcon = Icon.FromHandle(largeIcon[217]);
            }
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MsgBox));
            this.SuspendLayout();
            this.ClientSize = new System.Drawing.Size(555, 184);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MsgBox";
            this.ResumeLayout(false);
        }
    }
}
