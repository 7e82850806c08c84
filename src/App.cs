using System.Windows;

namespace Bus_Servo_Terminal {
    public partial class App : Application {
    }
}
