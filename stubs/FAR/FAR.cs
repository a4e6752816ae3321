// Stand-in for the FAR add-on's control surface part module (FerramAerospaceResearch.dll); not the real add-on.
namespace FerramAerospaceResearch
{
    public class FARControllableSurface : PartModule { }
}
