/*
 * Prefills a product's name and screen menu category, then returns the trimmed name and the chosen
 * category once Save closes the dialog with a true result.
 */
using System.Windows;
using CyviLia.App.Models;

namespace CyviLia.App;

public partial class ProductEditDialog : Window
{
    public ProductEditDialog(string productName, int? screenMenuCategoryId, IEnumerable<MenuCategoryOption> categories)
    {
        InitializeComponent();
        NameTextBox.Text = productName;
        CategoryComboBox.ItemsSource = categories;
        // Nothing is selected when no category's Id matches, including when the id is null, and
        // SelectedCategory then stays null.
        CategoryComboBox.SelectedItem = categories.FirstOrDefault(category => category.Id == screenMenuCategoryId);
    }

    public string ProductName => NameTextBox.Text.Trim();

    public MenuCategoryOption? SelectedCategory => CategoryComboBox.SelectedItem as MenuCategoryOption;

    private void OnSaveClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
