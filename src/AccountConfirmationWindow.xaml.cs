/*
 * Shows a person's full name and login and returns DialogResult true only when the acknowledgement
 * box is ticked and Confirm is pressed, or false when Back is pressed.
 */
using System.Windows;

namespace PomocZdalna.Nauczyciel;

public partial class AccountConfirmationWindow : Window
{
    public AccountConfirmationWindow(string firstName, string lastName, string login)
    {
        InitializeComponent();
        FullNameTextBlock.Text = $"{firstName} {lastName}";
        LoginTextBlock.Text = login;
    }

    private void AcknowledgementChanged(object sender, RoutedEventArgs e)
    {
        // The null check covers the checkbox event firing before ConfirmButton is assigned.
        if (ConfirmButton != null)
            ConfirmButton.IsEnabled = AcknowledgementCheckBox.IsChecked == true;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // The state of the box is checked again here rather than relying on the button's enabled
        // state.
        if (AcknowledgementCheckBox.IsChecked != true) return;
        DialogResult = true;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
