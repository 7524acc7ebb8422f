/*
 * Builds a fixed-size modal dialog for OCR settings: the vendor, the Baidu and Youdao credentials,
 * the Baidu text endpoint, the text and table switches for each vendor, and whether text in images
 * is counted. The constructor lays out every control with Put and wires the two test buttons and
 * the endpoint hint. It then loads the current values from OcrSettings and the INI file. Nothing
 * is written until the OK click runs Save, which pushes every control back through OcrSettings and
 * IniHelper; Cancel and Esc close without writing.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CommonTools;
using WordCount.Tools;

namespace WordCount
{
    /// <summary>
    /// OCR 设置：厂商、各厂商的 ID 与密钥（可测试）、百度文字接口、文字/表格开关、是否统计图片中的文字。
    /// 点「确定」才保存。
    /// </summary>
    public class OcrSettingsDialog : Form
    {
        /// <summary>
        /// Item order is a contract: index 0 is Baidu and index 1 is Youdao, both when loading the
        /// settings and in Save.
        /// </summary>
        internal readonly ComboBox vendorBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        internal readonly TextBox baiduId = new TextBox(), baiduSecret = new TextBox(), youdaoId = new TextBox(), youdaoSecret = new TextBox();
        internal readonly ComboBox endpointBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// AutoSize is off with a fixed height of 34 so the two-line hint (price, then console
        /// hint) wraps inside a 290-wide box instead of resizing the layout.
        /// </summary>
        internal readonly Label endpointHint = new Label { AutoSize = false, Height = 34 };
        internal readonly CheckBox baiduText = new CheckBox { Text = "文字识别" }, baiduTable = new CheckBox { Text = "表格识别" };
        internal readonly CheckBox youdaoText = new CheckBox { Text = "文字识别" }, youdaoTable = new CheckBox { Text = "表格识别" };
        internal readonly CheckBox countImages = new CheckBox { Text = "统计图片中的文字（OCR）" };

        public OcrSettingsDialog()
        {
            Text = "OCR 设置";
            ClientSize = new Size(430, 420);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            Put(this, new Label { Text = "识别厂商", AutoSize = true }, 12, 15, 80);
            vendorBox.Items.AddRange(new object[] { "百度", "有道" });
            Put(this, vendorBox, 100, 12, 120);

            GroupBox baidu = Put(this, new GroupBox { Text = "百度", Height = 190 }, 12, 45, 406);
            Put(baidu, new Label { Text = "API Key", AutoSize = true }, 10, 25, 80);
            Put(baidu, baiduId, 100, 22, 220);
            Put(baidu, new Label { Text = "Secret Key", AutoSize = true }, 10, 55, 80);
            Put(baidu, baiduSecret, 100, 52, 220);
            Button baiduTest = Put(baidu, new Button { Text = "测试" }, 330, 51, 60);
            // Arguments are evaluated left to right, so getAccessToken runs before the static
            // LastError is read and the message shows this attempt's error. The test uses the
            // trimmed fields, while Save stores the text as typed.
            baiduTest.Click += (s, e) => ShowTest(BaiduAcurRealOcr.getAccessToken(baiduId.Text.Trim(), baiduSecret.Text.Trim()), BaiduAcurRealOcr.LastError);
            Put(baidu, new Label { Text = "文字识别接口", AutoSize = true }, 10, 85, 80);
            // Only entries with a non-empty Endpoint are listed, which leaves out the Youdao text
            // entry. Items[0] is therefore the Baidu standard interface.
            endpointBox.Items.AddRange(OcrStructured.TextInterfaces.Where(t => t.Endpoint.Length > 0).ToArray());
            // The handler is attached before the load step sets SelectedItem, so the hint is
            // already filled in when the dialog opens.
            endpointBox.SelectedIndexChanged += (s, e) =>
            {
                OcrInterfaceInfo info = (OcrInterfaceInfo)endpointBox.SelectedItem;
                endpointHint.Text = "价格：" + info.Price + "\n控制台：" + info.ConsoleHint;
            };
            Put(baidu, endpointBox, 100, 82, 290);
            Put(baidu, endpointHint, 100, 110, 290);
            Put(baidu, baiduText, 100, 150, 100);
            Put(baidu, baiduTable, 210, 150, 100);

            GroupBox youdao = Put(this, new GroupBox { Text = "有道", Height = 120 }, 12, 245, 406);
            Put(youdao, new Label { Text = "应用 ID", AutoSize = true }, 10, 25, 80);
            Put(youdao, youdaoId, 100, 22, 220);
            Put(youdao, new Label { Text = "应用密钥", AutoSize = true }, 10, 55, 80);
            Put(youdao, youdaoSecret, 100, 52, 220);
            Button youdaoTest = Put(youdao, new Button { Text = "测试" }, 330, 51, 60);
            // Same pattern as the Baidu test, but against Youdao with the values typed in the
            // dialog rather than the saved ones.
            youdaoTest.Click += (s, e) => ShowTest(YoudaoRealOcr.testAvailability(youdaoId.Text.Trim(), youdaoSecret.Text.Trim()), YoudaoRealOcr.LastError);
            Put(youdao, youdaoText, 100, 85, 100);
            Put(youdao, youdaoTable, 210, 85, 100);

            Put(this, countImages, 12, 380, 220);
            // Because the button carries DialogResult.OK, the Click handler (Save) runs before the
            // modal loop closes the form.
            Button ok = Put(this, new Button { Text = "确定", DialogResult = DialogResult.OK }, 270, 380, 70);
            Button cancel = Put(this, new Button { Text = "取消", DialogResult = DialogResult.Cancel }, 348, 380, 70);
            ok.Click += (s, e) => Save();
            // Enter goes through the OK button and therefore through Save; Esc maps to cancel,
            // which saves nothing.
            AcceptButton = ok;
            CancelButton = cancel;

            //读入当前设置
            vendorBox.SelectedIndex = OcrSettings.IsYoudao ? 1 : 0;
            baiduId.Text = OcrSettings.BaiduClientID;
            baiduSecret.Text = OcrSettings.BaiduClientSecret;
            youdaoId.Text = OcrSettings.YoudaoClientID;
            youdaoSecret.Text = OcrSettings.YoudaoClientSecret;
            string endpoint = BaiduAcurRealOcr.CurrentEndpoint();
            // If the stored endpoint matches no listed entry, the first item is chosen, so a later
            // Save writes that first endpoint. For example, an unknown endpoint becomes
            // general_basic.
            endpointBox.SelectedItem = endpointBox.Items.Cast<OcrInterfaceInfo>().FirstOrDefault(t => t.Endpoint == endpoint) ?? endpointBox.Items[0];
            baiduText.Checked = OcrSettings.BaiduTextEnabled;
            baiduTable.Checked = OcrSettings.BaiduTableEnabled;
            youdaoText.Checked = OcrSettings.YoudaoTextEnabled;
            youdaoTable.Checked = OcrSettings.YoudaoTableEnabled;
            // Only the exact, case-sensitive "yes" checks the box; any other stored value leaves
            // it unchecked.
            countImages.Checked = IniHelper.GetValue("COUNT_TYPE", "doOCR").Equals("yes");
        }

        /// <summary>
        /// Sets the position and width (the height is left alone), adds the control to the parent,
        /// and returns the same instance typed as T so callers can keep the GroupBox or Button.
        /// </summary>
        private static T Put<T>(Control parent, T control, int x, int y, int width) where T : Control
        {
            control.Location = new Point(x, y);
            control.Width = width;
            parent.Controls.Add(control);
            return control;
        }

        //测试结果：失败时显示接口返回的原因
        private static void ShowTest(bool ok, string lastError)
        {
            MsgBox.Show(ok ? "测试通过，可以使用" : "测试失败：" + lastError, "测试");
        }

        /// <summary>
        /// Writes every setting unconditionally. Vendor index 1 saves Youdao and any other index
        /// saves Baidu. The endpoint comes from the selected OcrInterfaceInfo, and the image-count
        /// flag goes to the INI file as "yes" or "no".
        /// </summary>
        internal void Save()
        {
            OcrSettings.SaveVendor(vendorBox.SelectedIndex == 1 ? OcrSettings.VendorYoudao : OcrSettings.VendorBaidu);
            OcrSettings.SaveBaidu(baiduId.Text, baiduSecret.Text);
            OcrSettings.SaveYoudao(youdaoId.Text, youdaoSecret.Text);
            OcrSettings.SaveBaiduEndpoint(((OcrInterfaceInfo)endpointBox.SelectedItem).Endpoint);
            OcrSettings.SaveBaiduText(baiduText.Checked);
            OcrSettings.SaveBaiduTable(baiduTable.Checked);
            OcrSettings.SaveYoudaoText(youdaoText.Checked);
            OcrSettings.SaveYoudaoTable(youdaoTable.Checked);
            IniHelper.SetValue("COUNT_TYPE", "doOCR", countImages.Checked ? "yes" : "no");
        }
    }
}
