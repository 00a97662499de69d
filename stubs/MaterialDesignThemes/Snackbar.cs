// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): shows the message its queue hands it
// in a dark box, and collapses when the message's duration ends or the queue is cleared.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

public class Snackbar : Control
{
    public static readonly DependencyProperty MessageQueueProperty =
        DependencyProperty.Register(nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, (d, e) =>
            {
                if (e.NewValue is SnackbarMessageQueue queue)
                {
                    queue.Snackbar = (Snackbar)d;
                }
            }));

    private static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register("Message", typeof(object), typeof(Snackbar));

    private readonly DispatcherTimer _timer = new();

    static Snackbar()
    {
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(MessageProperty));
        presenter.SetValue(MarginProperty, new Thickness(16, 10, 16, 10));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32)));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(ForegroundProperty, Brushes.White);
        border.AppendChild(presenter);
        TemplateProperty.OverrideMetadata(typeof(Snackbar),
            new FrameworkPropertyMetadata(new ControlTemplate(typeof(Snackbar)) { VisualTree = border }));
    }

    public Snackbar()
    {
        Visibility = Visibility.Collapsed;
        _timer.Tick += (_, _) => Show(null, TimeSpan.Zero);
    }

    public SnackbarMessageQueue? MessageQueue
    {
        get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
        set => SetValue(MessageQueueProperty, value);
    }

    internal object? Message => GetValue(MessageProperty);

    /// <summary>
    /// Runs on the control's thread; a null message hides the snackbar.
    /// </summary>
    internal void Show(object? message, TimeSpan duration)
    {
        _timer.Stop();
        SetValue(MessageProperty, message);
        Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
        if (message == null)
        {
            return;
        }

        _timer.Interval = duration;
        _timer.Start();
    }
}
