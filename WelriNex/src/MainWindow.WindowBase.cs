using Avalonia.Controls;

namespace WelriNex;

public partial class MainWindow : Window
{
}
