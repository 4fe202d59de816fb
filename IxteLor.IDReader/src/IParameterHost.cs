/*
 * Parameter hosts expose Set, Store and Recall, and the generic form adds typed Settings
 * constrained to IParameters.
 */
namespace IxteLor.IDReader
{
    internal interface IParameterHostBase
    {
        void Set();
        void Store();
        bool Recall();
    }

    internal interface IParameterHost<TParameters> : IParameterHostBase where TParameters : IParameters
    {
        TParameters Settings { get; }
    }
}
