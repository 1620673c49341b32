/*
 * Shows the running version, opens clicked hyperlinks with the system's default handler and hands
 * update checks off to the updater.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using QuaneNix.Services;

namespace QuaneNix.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        TxtVersionBadge.Text = "v" + UpdateService.GetCurrentVersion();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // Launch failures are ignored, and the event is marked handled either way, so the
            // window itself never navigates.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
        e.Handled = true;
    }

    private void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        UpdateService.LaunchUpdaterAndExit(false);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
