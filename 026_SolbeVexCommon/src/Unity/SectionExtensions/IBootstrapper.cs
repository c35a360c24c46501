/*
 * Setup contract that receives the Unity dependency-injection container to initialize.
 */
using Unity;

namespace SolbeVex.Common.Unity.SectionExtensions
{
    public interface IBootstrapper
    {
        void Initialize(IUnityContainer container);
    }
}
