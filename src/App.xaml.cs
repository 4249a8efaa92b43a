using System.Windows;

namespace TACAnalysisSetup
{
    public partial class App : Application
    {
    }
}
