/*
 * Lists the optotype chart kinds, numbered from zero in declaration order.
 */
namespace MelriLia.Optotipo
{
    internal enum OptotypeMode
    {
        Letters,
        ChildSymbols,
        Numbers,
        DirectionalE,
        LandoltC
    }
}
