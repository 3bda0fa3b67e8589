// Stand-in for UnrealEd.NameSet of the editor's managed assembly (a host program, not rebuilt): a set of names.
using System.Collections.Generic;

namespace UnrealEd
{
    public class NameSet : HashSet<string>
    {
    }
}
