/*
 * Modal consent dialog whose ShowDialog result reports the choice: agreeing, allowed only while
 * the checkbox is checked, returns true, and exiting returns false.
 */
using System.Windows;

namespace SolneRen
{
    public partial class LegalConsentWindow : Window
    {
        public LegalConsentWindow()
        {
            InitializeComponent();
        }

        private void OpenLegal_Click(object sender, RoutedEventArgs e)
        {
            new LegalWindow { Owner = this }.ShowDialog();
        }

        private void Agree_Checked(object sender, RoutedEventArgs e)
        {
            // AgreeButton can still be null here, because the checkbox handler can run inside
            // InitializeComponent while the XAML is loading.
            if (AgreeButton != null)
            {
                AgreeButton.IsEnabled = AgreeCheck.IsChecked == true;
            }
        }

        private void Agree_Click(object sender, RoutedEventArgs e)
        {
            if (AgreeCheck.IsChecked != true) return;
            DialogResult = true;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
