namespace YourNamespace {
    using System.Windows;
    
    
    /// <summary>
    /// Plain WPF window with an empty constructor; it loads no XAML content itself.
    /// </summary>
    public class YourWindowClass : System.Windows.Window {
        
        public YourWindowClass() {
        }
    }
}
