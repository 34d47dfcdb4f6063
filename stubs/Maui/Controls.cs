// Stand-in for the parts of Microsoft.Maui.Controls the program uses: Application, Window, pages and views.
namespace Microsoft.Maui
{
    public interface IActivationState { }
}

namespace Microsoft.Maui.Controls
{
    public abstract class Element { }
    public class View : Element { }

    public class Page : Element
    {
        public string? Title { get; set; }
    }

    public class ContentPage : Page
    {
        public View? Content { get; set; }
    }

    public class Window : Element
    {
        public Window() { }
        public Window(Page page) => Page = page;
        public Page? Page { get; set; }
        public string? Title { get; set; }
    }

    public class Application : Element
    {
        protected Application() => Current = this;
        public static Application? Current { get; private set; }
        public Page? MainPage { get; set; }
        /// <summary>
        /// With MainPage null this gives a Window with no page, where MAUI throws
        /// NotImplementedException.
        /// </summary>
        protected virtual Window CreateWindow(IActivationState? activationState) => new(MainPage!);
        internal Window CreateWindowForHost() => CreateWindow(null);
    }
}
