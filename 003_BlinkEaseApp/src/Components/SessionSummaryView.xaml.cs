/*
 * A MAUI ContentView whose constructor only loads its XAML-declared layout.
 */
using Microsoft.Maui.Controls;
namespace BlinkEase.App.Components
{
    public partial class SessionSummaryView : ContentView
    {

        public SessionSummaryView ()
        {
            InitializeComponent ();
        }
    }
}
