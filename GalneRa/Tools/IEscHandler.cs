/*
 * Contract with a single parameterless OnEscPressed method that implementers must supply.
 */
namespace GalneRa.Tools
{
    public interface IEscHandler
    {
        void OnEscPressed(); // 页面自定义Esc逻辑
    }
}
