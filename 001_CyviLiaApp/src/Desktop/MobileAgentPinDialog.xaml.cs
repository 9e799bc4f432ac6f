/*
 * Shows the current PIN and returns the trimmed new one through PinCode once Save sets
 * DialogResult to true.
 */
using System.Windows;

namespace CyviLia.App;

public partial class MobileAgentPinDialog : Window
{
    public MobileAgentPinDialog(string currentPin)
    {
        InitializeComponent();
        CurrentPinTextBlock.Text = $"Hazırkı PIN: {currentPin}";
        PinTextBox.Focus();
    }

    public string PinCode => PinTextBox.Text.Trim();

    private void OnSaveClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
