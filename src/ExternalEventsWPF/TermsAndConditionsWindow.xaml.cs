namespace AvoidMEPClashes2 {
    using System.Windows;
    
    
    /// <summary>
    /// Plain WPF window titled Terms and conditions; it loads no XAML content itself.
    /// </summary>
    public class TermsAndConditionsWindow : System.Windows.Window {
        
        public TermsAndConditionsWindow() {
            Title = "Terms and conditions";
        }
    }
}
