namespace QuaneTia.CommonUtils.Exceptions
{
    /// <summary>
    /// Marks the product's own exceptions.
    /// </summary>
    public interface IGeneralException
    {
    }
}
