/*
 * A modal dialog shows the current and latest version and the release notes from an UpdateInfo.
 * The button pressed is reported through both DialogResult and AcceptedUpdate.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using QuaneNix.Services;

namespace QuaneNix.Views
{
    public partial class UpdateNotificationWindow : Window
    {
        public bool AcceptedUpdate { get; private set; }

        public UpdateNotificationWindow(UpdateInfo info)
        {
            InitializeComponent();

            TxtCurrentVer.Text = "v" + info.CurrentVersion;
            TxtLatestVer.Text = "v" + info.LatestVersion;
            TxtReleaseNotes.Text = string.IsNullOrWhiteSpace(info.ReleaseNotes)
                ? "• Yeni güncelleme paketi hazır.\n• 'ŞİMDİ GÜNCELLE' butonuna bastığınızda BRAVANIA Güncelleme Aracı açılacak, yeni sürümü otomatik indirip kuracak ve programı yeniden başlatacaktır."
                : info.ReleaseNotes;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void BtnUpdateNow_Click(object sender, RoutedEventArgs e)
        {
            AcceptedUpdate = true;
            // Setting DialogResult works only when the window was opened with ShowDialog, and
            // doing so already closes it.
            DialogResult = true;
            Close();
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e)
        {
            AcceptedUpdate = false;
            DialogResult = false;
            Close();
        }
    }
}
