/*
 * A cloneable token whose interface redeclares ToString with new, hiding object's version.
 */
using QuaneTia.CommonUtils.Interfaces;

namespace QuaneTia.CommonUtils.Crypto
{
    public interface IToken : ICloneable<IToken>
    {
        new string ToString();
    }
}
