namespace Telsalin.Core.SOA
{
    /// <summary>Typed variable contracts implemented by the variable bases.</summary>
    public interface IBoolVar : IVar<bool> { }

    public interface IFloatVar : IVar<float> { }

    public interface IIntVar : IVar<int> { }

    public interface IStringVar : IVar<string> { }
}
