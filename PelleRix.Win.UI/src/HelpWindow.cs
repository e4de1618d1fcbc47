using System.Windows;
using System.Windows.Controls;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI
{
    public partial class HelpWindow : Window
    {
        private readonly MainWindow _console;

        public HelpWindow(MainWindow console)
        {
            _console = console;
            InitializeComponent();
            // A short work area, say a 768-line display, could otherwise draw the centered
            // window past its own bottom edge whatever its declared height.
            var usable = SystemParameters.WorkArea.Height * 0.9;
            // MinHeight is lowered as well, because WPF lets MinHeight win over a smaller Height.
            // Example: a work area 600 high gives a usable 540, so Height drops from 640 to 540.
            if (Height > usable)
            {
                Height = usable;
            }
            if (MinHeight > usable)
            {
                MinHeight = usable;
            }
            BuildSections();
            Loaded += (_, _) => DoneButton.Focus();
        }

        /// <summary>
        /// One title and one body TextBlock per section, so the text wraps at the panel width
        /// instead of running off the edge.
        /// </summary>
        private void BuildSections()
        {
            // FindResource throws when a key is missing, and the cast requires both "Body" and
            // "Dim" to be Styles, so a renamed resource fails at construction.
            var titleStyle = (Style)FindResource("Body");
            var bodyStyle = (Style)FindResource("Dim");
            foreach (var section in HelpContent.Sections)
            {
                var title = new TextBlock
                {
                    Text = section.Title,
                    Style = titleStyle,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.None,
                };
                var body = new TextBlock
                {
                    Text = section.Body,
                    Style = bodyStyle,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.None,
                    Margin = new Thickness(0, 6, 0, 0),
                };
                var group = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
                group.Children.Add(title);
                group.Children.Add(body);
                SectionsPanel.Children.Add(group);
            }
        }

        private void SetupGuide_Click(object sender, RoutedEventArgs e)
        {
            // Close this window first, then hand over to the console's setup guide.
            var console = _console;
            Close();
            console.ShowSetupGuide();
        }

        private void Done_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
