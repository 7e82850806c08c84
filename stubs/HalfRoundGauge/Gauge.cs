// Plain stand-in for the HalfRoundGauge gauge control: it shows the Value it is given as text.
using System.Windows;
using System.Windows.Controls;

namespace HalfRoundGauge
{
    public class Gauge : UserControl
    {
        private readonly TextBlock text = new TextBlock { Text = "0", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private double value;

        public Gauge()
        {
            Content = text;
        }

        public double Value
        {
            get { return value; }
            set { this.value = value; text.Text = value.ToString(); }
        }
    }
}
