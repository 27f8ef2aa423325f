/*
 * Contract with a single parameterless OnClosing method that implementers must supply.
 */
namespace GalneRa.Tools
{
    public interface IClosablePage
    {
        void OnClosing(); // 页面关闭前回调
    }
}
