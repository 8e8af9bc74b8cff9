/*
 * Tells Windows role members apart from External ones; Windows is the default value 0.
 */
namespace AldaNo.Core.Services.Interfaces;

public enum ModelRoleMemberType
{
    Windows,
    External
}
