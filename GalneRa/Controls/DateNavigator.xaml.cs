/*
 * Renders one month as a grid of day buttons and reports which day is clicked. The constructor
 * shows the current month, and the previous and next handlers move _displayDate by one month and
 * rebuild the grid. A rebuild discards every old button along with any selection highlight.
 * Clicking a day styles it as selected, clears the previous selection's colors and raises
 * SelectedDateChanged with that button's date.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalneRa.Controls
{
    public partial class DateNavigator : UserControl
    {
        // 声明选中日期的事件
        public event EventHandler<DateTime> SelectedDateChanged;

        /// <summary>
        /// Only its year and month are read, so the day that AddMonths clamps (January 31 plus one
        /// month gives the last day of February) changes nothing.
        /// </summary>
        private DateTime _displayDate; // 当前显示的年月
        private Button _selectedButton; // 当前选中的按钮

        public DateNavigator()
        {
            InitializeComponent();
            _displayDate = DateTime.Today;
            DrawCalendar();
        }

        // 绘制日历日期
        private void DrawCalendar()
        {
            DaysGrid.Children.Clear();
            MonthText.Text = $"{_displayDate:yyyy年M月}"; // 显示当前年月

            DateTime firstDay = new DateTime(_displayDate.Year, _displayDate.Month, 1);
            // DayOfWeek counts Sunday as 0, so a month that begins on a Wednesday gets three blank
            // cells ahead of day 1.
            int firstDayOfWeek = (int)firstDay.DayOfWeek;
            int daysInMonth = DateTime.DaysInMonth(_displayDate.Year, _displayDate.Month);

            // 添加空白占位符
            for (int i = 0; i < firstDayOfWeek; i++)
            {
                DaysGrid.Children.Add(new TextBlock());
            }

            // 添加日期按钮
            for (int day = 1; day <= daysInMonth; day++)
            {
                // Each button stores its full date in Tag, and the click handler reads that date
                // back.
                var button = new Button
                {
                    Content = day.ToString(),
                    Margin = new Thickness(2),
                    Background = Brushes.Transparent,
                    Foreground = Brushes.White,
                    BorderBrush = Brushes.Transparent,
                    Tag = new DateTime(_displayDate.Year, _displayDate.Month, day),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                button.Click += DayButton_Click;

                // 高亮当前日期
                if (((DateTime)button.Tag).Date == DateTime.Today)
                {
                    // Marks today in gray, but deselecting resets the background to Transparent,
                    // so this marker disappears once today is selected and another day is then
                    // clicked.
                    button.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
                }

                DaysGrid.Children.Add(button);
            }
        }

        // 日期按钮点击事件
        private void DayButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                // 取消之前选中按钮的样式
                if (_selectedButton != null)
                {
                    // BorderThickness stays at 2 on the old button, and only its colors are
                    // cleared.
                    _selectedButton.Background = Brushes.Transparent;
                    _selectedButton.BorderBrush = Brushes.Transparent;
                }

                // 设置当前选中按钮的样式
                _selectedButton = button;
                _selectedButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9100"));
                _selectedButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9100"));
                _selectedButton.BorderThickness = new Thickness(2);

                // 获取选中的日期并触发事件
                var selectedDate = (DateTime)button.Tag;
                // Fires on every click, including a repeat click on the day that is already
                // selected.
                SelectedDateChanged?.Invoke(this, selectedDate);
            }
        }

        // 上个月按钮点击
        private void PrevMonth_Click(object sender, RoutedEventArgs e)
        {
            _displayDate = _displayDate.AddMonths(-1);
            DrawCalendar();
        }

        // 下个月按钮点击
        private void NextMonth_Click(object sender, RoutedEventArgs e)
        {
            _displayDate = _displayDate.AddMonths(1);
            DrawCalendar();
        }
    }
}
