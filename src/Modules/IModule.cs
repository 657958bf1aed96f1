/*
 * A named module that writes its collected output into a destination.
 */
namespace ClientInformationTool.Modules
{
    internal interface IModule
    {
        string Name { get; }
        void Build(IDestination destination);
    }
}
