/*
 * Picks which input pipe class Create builds from one static setting that is shared by the whole
 * process and defaults to Native. Changing Type affects only pipes created after the change.
 */
namespace IxteLor.ZenlaVio
{
    using System.Diagnostics.CodeAnalysis;

    using IxteLor.USB;
    [SuppressMessage("StyleCop.CSharp.OrderingRules", "SA1204:StaticElementsMustAppearBeforeInstanceElements")]
    internal class ZenlaVioInputPipeProvider
    {
        static ZenlaVioInputPipeType type = ZenlaVioInputPipeType.Native;
        public static ZenlaVioInputPipeType Type { get { return type; } set { type = value; } }

        internal static IMTLinkInputPipe Create(string deviceName, uint pipe)
        {
            switch (type)
            {
                case ZenlaVioInputPipeType.DualThreaded:
                    return new ZenlaVioInputPipe(deviceName, pipe);
                case ZenlaVioInputPipeType.SingleThreaded:
                    return new ZenlaVioSingleThreadInputPipe(deviceName,pipe);
                // Native and any value not listed above both fall through to the native wrapper.
                default:
                    return new NativeZenlaVioInputPipeWrapper(deviceName,pipe);
            }
        }
    }
}
