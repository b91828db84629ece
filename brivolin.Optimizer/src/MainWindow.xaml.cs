using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using brivolin.Optimizer.UI;

namespace brivolin.Optimizer;

/// <summary>
/// The main window. Everything binds to the ShellViewModel; the code-behind only carries the
/// PasswordBox secrets both ways, because PasswordBox.Password cannot be bound. Each box names its
/// view-model property in Tag.
/// </summary>
public partial class MainWindow : Window
{
    private readonly List<PasswordBox> _secrets = new();

    public MainWindow(ShellViewModel shell)
    {
        InitializeComponent();
        DataContext = shell;
        Collect(this);
        // The view model clears some secrets itself (after a password change or reset), so the
        // boxes follow it back.
        shell.PropertyChanged += (_, e) =>
        {
            foreach (var box in _secrets.Where(b => (string)b.Tag == e.PropertyName && b.Password != Secret(b)))
                box.Password = Secret(box);
        };
    }

    private string Secret(PasswordBox box) =>
        typeof(ShellViewModel).GetProperty((string)box.Tag)?.GetValue(DataContext) as string ?? "";

    private void OnSecretChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        if (box.Password != Secret(box))
            typeof(ShellViewModel).GetProperty((string)box.Tag)?.SetValue(DataContext, box.Password);
    }

    private void Collect(DependencyObject node)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
        {
            if (child is PasswordBox box)
                _secrets.Add(box);
            Collect(child);
        }
    }
}
