/*
 * A typed Clone contract; the out modifier makes ICloneable<Derived> usable as ICloneable<Base>.
 */
namespace QuaneTia.CommonUtils.Interfaces
{
    public interface ICloneable<out TObject>
    {
        TObject Clone();
    }
}
