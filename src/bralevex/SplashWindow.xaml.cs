/*
 * Code-behind for the splash window, exposing setters for its status line, detail line and
 * progress bar.
 */
using System.Windows;

namespace bralevex
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }

        public void SetStatus(string text)
        {
            StatusText.Text = text;
        }

        public void SetDetail(string text)
        {
            DetailText.Text = text;
        }

        /// <summary>
        /// Out-of-range values are clamped: 1.5 shows 100, -0.2 shows 0, and 0.42 shows 42.
        /// </summary>
        public void SetProgress(double? value01)
        {
            // null이면 indeterminate, 0~1이면 퍼센트
            if (value01 == null)
            {
                Progress.IsIndeterminate = true;
                return;
            }

            Progress.IsIndeterminate = false;
            var v = value01.Value;
            if (v < 0) v = 0;
            if (v > 1) v = 1;
            Progress.Value = v * 100.0;
        }
    }
}
