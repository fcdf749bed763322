/*
 * Dialog asking whether closing should exit or minimize; anything but the exit option checked
 * means minimize, and Remember reports the checkbox.
 */
using System.Windows;

namespace BrineVel.App;

public partial class CloseChoiceWindow : Window
{
    public CloseChoiceWindow() => InitializeComponent();

    internal CloseBehavior SelectedBehavior =>
        ExitChoice.IsChecked == true
            ? CloseBehavior.Exit
            : CloseBehavior.Minimize;

    internal bool Remember => RememberChoice.IsChecked == true;

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
