/*
 * Loads this user control's XAML when it is constructed, then looks up its named elements and
 * stores them in internal fields so other code can reach the status display, the activation-code
 * input and the buttons.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PeltaDor.Agent.Tray.Views
{
    /// <summary>
    /// Compiled bindings in the XAML expect a UimDialogViewModel as DataContext.
    /// </summary>
    public class UimPanel : UserControl
    {
        /// <summary>
        /// Each field stays null until InitializeComponent runs, and stays null afterwards if no
        /// element has that name or the control has no name scope.
        /// </summary>
        internal global::Avalonia.Controls.Shapes.Ellipse UimStatusIndicator;
        internal global::Avalonia.Controls.TextBlock UimStatusTextBlock;
        internal global::Avalonia.Controls.StackPanel ActiveUimPanel;
        internal global::Avalonia.Controls.TextBlock ApiUrlTextBlock;
        internal global::Avalonia.Controls.TextBlock UniqueIdTextBlock;
        internal global::Avalonia.Controls.StackPanel ActivationCodePanel;
        internal global::Avalonia.Controls.TextBox ActivationCodeTextBox;
        internal global::Avalonia.Controls.Button ActivateButton;
        internal global::Avalonia.Controls.Button DeactivateButton;

        public UimPanel()
        {
            // Uses the default loadXaml of true, so the XAML is loaded before the name lookups
            // run.
            this.InitializeComponent();
        }

        /// <summary>
        /// Fields are looked up by x:Name after loading, so renaming an element in the XAML leaves
        /// its field null instead of throwing.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }


            UimStatusIndicator = this.FindNameScope()?.Find<global::Avalonia.Controls.Shapes.Ellipse>("UimStatusIndicator");
            UimStatusTextBlock = this.FindNameScope()?.Find<global::Avalonia.Controls.TextBlock>("UimStatusTextBlock");
            ActiveUimPanel = this.FindNameScope()?.Find<global::Avalonia.Controls.StackPanel>("ActiveUimPanel");
            ApiUrlTextBlock = this.FindNameScope()?.Find<global::Avalonia.Controls.TextBlock>("ApiUrlTextBlock");
            UniqueIdTextBlock = this.FindNameScope()?.Find<global::Avalonia.Controls.TextBlock>("UniqueIdTextBlock");
            ActivationCodePanel = this.FindNameScope()?.Find<global::Avalonia.Controls.StackPanel>("ActivationCodePanel");
            ActivationCodeTextBox = this.FindNameScope()?.Find<global::Avalonia.Controls.TextBox>("ActivationCodeTextBox");
            ActivateButton = this.FindNameScope()?.Find<global::Avalonia.Controls.Button>("ActivateButton");
            DeactivateButton = this.FindNameScope()?.Find<global::Avalonia.Controls.Button>("DeactivateButton");
        }
    }
}
