// Stands in for the Owin package's IAppBuilder (the OWIN startup builder).
namespace Owin
{
    /// <summary>
    /// The Owin interface also declares Properties, New and Build; this stub declares only Use.
    /// </summary>
    public interface IAppBuilder
    {
        IAppBuilder Use(object middleware, params object[] args);
    }
}
