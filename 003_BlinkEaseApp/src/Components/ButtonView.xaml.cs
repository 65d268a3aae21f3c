/*
 * A reusable content view whose child controls come from paired XAML markup.
 */
namespace BlinkEase.App.Components {
    
    public partial class ButtonView : global::Microsoft.Maui.Controls.ContentView {
        public ButtonView() {
            // Builds the XAML-declared children, which must exist before named elements are used.
            this.InitializeComponent();
        }
    }
}
