// Stand-in for the ShowMeTheXAML library, which is not served here. The app calls only
// XamlDisplay.Init() at start and shows no XamlDisplay control, so there is nothing to register.
namespace ShowMeTheXAML
{
    public static class XamlDisplay
    {
        public static void Init()
        {
        }
    }
}
