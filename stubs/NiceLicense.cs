// Stand-in: the maker's licence service, which can't be had here. It always refuses: no key,
// setting, argument or environment makes it pass.
using System;

static class NiceLicense
{
    /// <summary>Always false: the licence cannot be verified without the maker's service.</summary>
    public static bool Check(string product, string displayName)
    {
        Console.Error.WriteLine("Licenza: il servizio di licenza non è disponibile, " + displayName
            + " (" + product + ") non può essere avviato.");
        return false;
    }
}
