using System.Windows;

namespace EvleVo
{
    /// <summary>
    /// Application class with no added behaviour.
    /// </summary>
    public class App : Application
    {
    }
}
