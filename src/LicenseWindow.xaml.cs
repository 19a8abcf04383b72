/*
 * Runs a license request window that shows this machine's hardware ID, sends activation or renewal
 * requests through LicenseService and later checks their status. A send returns a request ID,
 * which is kept in _requestId and saved to a file under local application data. On restart the
 * window reloads that ID, so the check button still works. Once the status matches the activated
 * value, the file is deleted and the dialog closes with a true result.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Licensing;
using Resources;

namespace TagPrintingSoftware
{
    public partial class LicenseWindow : Window
    {
        /// <summary>
        /// Fixed location of the saved request ID, kept across restarts so a pending request can
        /// still be checked later.
        /// </summary>
        private readonly string _requestFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalmeDex", ".request_id");

        private string _requestId;

        public LicenseWindow()
        {
            InitializeComponent();
            MachineBox.Text = LicenseService.HardwareId;

            if (File.Exists(_requestFile))
            {
                _requestId = File.ReadAllText(_requestFile).Trim();
                RequestText.Text = "طلب مفعّل سابقًا: " + _requestId + StringTable.GetString13();
            }

            LocalLicense current;
            // The return value is ignored, and an expiry line is added only when a non-null
            // license comes back.
            LicenseService.TryLoadLicense(out current);
            if (current != null)
            {
                RequestText.Text += "\nالترخيص الحالي ينتهي في " +
                    current.ExpiryDate.ToString("yyyy-MM-dd");
            }
        }

        private async void Activation_Click(object sender, RoutedEventArgs e)
        {
            await ApplyAsync("\u062A\u0641\u0639\u064A\u0644 \u062C\u062F\u064A\u062F");
        }

        private async void Renewal_Click(object sender, RoutedEventArgs e)
        {
            await ApplyAsync("\u062A\u062C\u062F\u064A\u062F \u0627\u0644\u0627\u0634\u062A\u0631\u0627\u0643");
        }

        private async Task ApplyAsync(string type)
        {
            if (string.IsNullOrWhiteSpace(CustomerBox.Text))
            {
                MessageBox.Show("أدخل اسم العميل");
                return;
            }
            SetBusy(true, "جارٍ إرسال " + type + "...");
            try
            {
                LocalLicense current;
                LicenseService.TryLoadLicense(out current);

                // The current expiry is sent as a yyyy-MM-dd string, such as "2025-03-05" for 5
                // March 2025, or as null when no license loads.
                _requestId = await LicenseService.RenewAsync(
                    CustomerBox.Text.Trim(),
                    MobileBox.Text.Trim(),
                    type,
                    current == null ? null : current.ExpiryDate.ToString("yyyy-MM-dd"));

                // The folder may not exist on first run, so it is created before WriteAllText
                // writes into it.
                Directory.CreateDirectory(Path.GetDirectoryName(_requestFile));
                File.WriteAllText(_requestFile, _requestId);
                RequestText.Text = "تم إرسال الطلب بنجاح.\nرقم الطلب: " + _requestId + StringTable.GetString172();
            }
            catch (Exception exception)
            {
                RequestText.Text = exception.Message;
            }
            finally { SetBusy(false); }
        }

        private async void Check_Click(object sender, RoutedEventArgs e)
        {
            // Without a saved or freshly returned ID there is nothing to query.
            if (string.IsNullOrWhiteSpace(_requestId))
            {
                RequestText.Text = "اطلب التفعيل أولاً";
                return;
            }
            SetBusy(true, "جارٍ فحص الطلب...");
            try
            {
                RequestStatus status = await LicenseService.ActivateAsync(_requestId);
                if (status.Status == "مفعل")
                {
                    // تم تنفيذ الطلب — أزل رقم الطلب المحلي وأظهر بطاقة نجاح واضحة.
                    if (File.Exists(_requestFile)) File.Delete(_requestFile);
                    // This relies on the XAML nesting RequestText inside a ScrollViewer inside a
                    // Border, and changing that layout makes these casts throw into the catch
                    // below.
                    Border successBox = (Border)((ScrollViewer)RequestText.Parent).Parent;
                    successBox.Background = new SolidColorBrush(
                        Color.FromRgb(0x09, 0x48, 0x3C));
                    successBox.BorderBrush = new SolidColorBrush(
                        Color.FromRgb(0x23, 0xBE, 0x8B));
                    RequestText.Foreground = Brushes.White;
                    RequestText.FontSize = 14;
                    RequestText.Text = "✓ تم تفعيل الترخيص بنجاح\n" +
                        "العميل: " + status.CustomerName + "   •   الصلاحية: " +
                        status.Expiry.ToString("yyyy-MM-dd") + StringTable.GetString177();
                    // The success card stays visible for 1.8 seconds before setting DialogResult
                    // closes the dialog.
                    await Task.Delay(1800);
                    DialogResult = true;
                }
                else
                {
                    // Any status other than the two compared literals is shown as still pending.
                    RequestText.Text = (status.Status == "مرفوض" ? "✗ الطلب مرفوض: " + status.Note :
                        "⏳ الطلب قيد الانتظار — أعد الفحص لاحقًا.");
                }
            }
            catch (Exception exception)
            {
                RequestText.Text = exception.Message;
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void CopyMachine_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(MachineBox.Text);
            RequestText.Text = "تم نسخ معرف هذا الجهاز. أرسله إلى الشركة لتفعيل الترخيص.";
        }

        private void SetBusy(bool busy, string text = null)
        {
            // Disabling the whole window blocks repeat clicks while a request is awaited, and
            // calling with no text keeps the current message.
            IsEnabled = !busy;
            if (text != null) RequestText.Text = text;
        }
    }
}
