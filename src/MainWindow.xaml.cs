/*
 * Hosts the result view and starts the evaluation once the window has first rendered, after a
 * half-second pause.
 */
using System.Threading;
using System.Windows;

namespace SetupEnv
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            SizeToContent = SizeToContent.Height; // テキストが少ない時にウインドウサイズが縦長になるのを防ぐ

            InitializeComponent();

            ContentRendered += (_, _) =>
            {
                Thread.Sleep(500);
                ((MainViewModel)DataContext).Evaluate();
            };
        }
    }
}
