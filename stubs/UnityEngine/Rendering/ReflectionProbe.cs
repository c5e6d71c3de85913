// Stand-in for Unity's engine: ReflectionProbe, a component that only exists to be found and switched on or off.
namespace UnityEngine
{
    public partial class ReflectionProbe : Behaviour { }
}
