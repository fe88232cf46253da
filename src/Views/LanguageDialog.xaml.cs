/*
 * Lists each language from I18n.SupportedLanguages as a button and checks the one matching the
 * stored language. It returns the clicked code through SelectedLanguage with DialogResult true,
 * while the close button yields false. The dialog never writes the configuration, so applying the
 * code is up to whoever opened it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TELDALIO.Client.Services;

namespace TELDALIO.Client.Views
{
    public partial class LanguageDialog : Window
    {
        public string SelectedLanguage { get; private set; }

        public LanguageDialog()
        {
            InitializeComponent();
            TitleText.Text = I18n.T("language");
            RenderLanguages();
        }

        private void OnDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void RenderLanguages()
        {
            // With no stored language, English is treated as current, so the "en" entry is checked
            // if the supported list contains it.
            var currentLang = ConfigService.Instance.Language ?? "en";

            // Each entry splits into a code, which is compared and returned, and a name, which is
            // shown as is without translation.
            foreach (var (code, name) in I18n.SupportedLanguages)
            {
                // Example: a stored "fr" marks only the entry whose code is "fr". The comparison
                // is ordinal and case-sensitive, so "FR" would mark nothing.
                var isSelected = code == currentLang;

                var button = new Button
                {
                    Tag = code,
                    Margin = new Thickness(0, 4, 0, 4),
                    Cursor = Cursors.Hand
                };

                button.Template = CreateButtonTemplate(isSelected);

                var itemGrid = new Grid();
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameText = new TextBlock
                {
                    Text = name,
                    Foreground = Brushes.White,
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(nameText, 0);

                if (isSelected)
                {
                    var checkText = new TextBlock
                    {
                        Text = "✓",
                        Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xB8, 0x94)),
                        FontSize = 16
                    };
                    Grid.SetColumn(checkText, 1);
                    // The check mark sits in the Auto-width second column, so its position does
                    // not depend on being added before the name.
                    itemGrid.Children.Add(checkText);
                }

                itemGrid.Children.Add(nameText);

                button.Content = itemGrid;
                // Each iteration captures its own deconstructed code, so every button returns its
                // own value.
                button.Click += (s, e) =>
                {
                    SelectedLanguage = code;
                    DialogResult = true;
                    Close();
                };

                LanguageList.Children.Add(button);
            }
        }

        /// <summary>
        /// Selected rows get a white background at alpha 30 and the others at 15, inside a rounded,
        /// padded border around a ContentPresenter.
        /// </summary>
        private ControlTemplate CreateButtonTemplate(bool isSelected)
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, isSelected
                ? new SolidColorBrush(Color.FromArgb(30, 255, 255, 255))
                : new SolidColorBrush(Color.FromArgb(15, 255, 255, 255)));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            border.SetValue(Border.PaddingProperty, new Thickness(16, 14, 16, 14));

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            border.AppendChild(presenter);

            template.VisualTree = border;
            return template;
        }
    }
}
