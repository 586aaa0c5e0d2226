using System.Windows;

namespace CalvaBex.Viewer {

    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
