using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace GalneRa.Controls
{
    public partial class PriviraMessageBox : UserControl
    {
        // 依赖属性：标题
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(PriviraMessageBox));

        // 依赖属性：消息内容
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(nameof(Message), typeof(string), typeof(PriviraMessageBox));

        // 依赖属性：是否为警告类型
        public static readonly DependencyProperty IsWarningProperty =
           DependencyProperty.Register(nameof(IsWarning), typeof(bool), typeof(PriviraMessageBox), new PropertyMetadata(false, OnIsWarningChanged));

        public string Title
        {
            // Bound to the header text through the DataContext the constructor gives the content.
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public bool IsWarning
        {
            get => (bool)GetValue(IsWarningProperty);
            set => SetValue(IsWarningProperty, value);
        }

        public PriviraMessageBox()
        {
            InitializeComponent();

            // The XAML bindings for Title and Message resolve against this control through its
            // content, so the control itself keeps the DataContext inherited from the host, and
            // the host's bindings on Title, Message or IsWarning reach its own data.
            ((FrameworkElement)this.Content).DataContext = this;

            // 根据警告状态设置背景色
            if (IsWarning)
            {
                HeaderTittle.Background = Brushes.Red;
                NoButton.Visibility = Visibility.Hidden;
            }

            // 按钮点击事件
            YesButton.Click += (s, e) =>
            {
                // The result is stored before the host closes, so callers can read it after
                // closing.
                this.Result = true;

                CloseDialog();
            };

            NoButton.Click += (s, e) =>
            {
                this.Result = false;

                CloseDialog();
            };
        }

        /// <summary>
        /// 属性变化回调：更新视觉样式
        /// </summary>
        private static void OnIsWarningChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Runs for every change, including a later assignment after construction, so the
            // header colour and the cancel button follow the current value.
            if (d is PriviraMessageBox messageBox && e.NewValue is bool isWarning)
            {
                messageBox.UpdateVisualState(isWarning);
            }
        }

        /// <summary>
        /// 更新视觉样式
        /// </summary>
        private void UpdateVisualState(bool isWarning)
        {
            // Hidden rather than Collapsed keeps the confirm button in the same place in both
            // styles.
            if (isWarning)
            {
                // 警告样式：红色背景 + 隐藏取消按钮
                HeaderTittle.Background = Brushes.Red;
                NoButton.Visibility = Visibility.Hidden;
            }
            else
            {
                // 普通样式：蓝色背景 + 显示取消按钮
                HeaderTittle.Background = Brushes.Blue;
                NoButton.Visibility = Visibility.Visible;
            }
        }

        private void CloseDialog()
        {
            // 通过逻辑树查找宿主弹出框或窗口并关闭
            DependencyObject parent = this.Parent;
            // Walks up the logical tree and stops at the first Popup or Window. If neither is
            // found, nothing closes and only Result is set.
            while (parent != null)
            {
                if(parent is Popup popup)
                {
                    popup.IsOpen = false;
                    break;
                }

                // WPF lets DialogResult be set only on a window opened with ShowDialog; a plain
                // Show host refuses it and is only closed.
                if (parent is Window window)
                {
                    // 设置DialogResult（可选）
                    try { window.DialogResult = this.Result; } catch (InvalidOperationException) { }
                    window.Close(); // 关闭窗口
                    break;
                }
                parent = LogicalTreeHelper.GetParent(parent);
            }
        }

        /// <summary>
        /// Null until a button is clicked. True means confirm and false means cancel.
        /// </summary>
        public bool? Result { get; private set; } = null;
    }
}
