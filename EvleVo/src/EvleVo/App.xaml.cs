using System.Windows;

namespace EvleVo
{
    /// <summary>
    /// Application class with no added behaviour.
    /// </summary>
    public partial class App : Application
    {
    }
}
