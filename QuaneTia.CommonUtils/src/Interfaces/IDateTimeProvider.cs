/*
 * Abstracts reading the current date and time behind an interface property.
 */
using System;

namespace QuaneTia.CommonUtils.Interfaces
{
    public interface IDateTimeProvider
    {
        DateTime Now { get; }
    }
}
