/*
 * Flags listing contact list columns. Each member pairs a localized header key with a binding path
 * and owns one bit, so any set of columns fits one uint mask, e.g. Email | Category is 2 + 128 =
 * 130.
 */
using RenroTix.Localization;
using QuavaVex.Attributes;

namespace QuavaVex.Enums
{
    [System.Flags]
    public enum ContactColumnsIds : uint
    {
        [ResourceString(ResourceKeys.ContactName)] [BindingPath("ContactName")] ContactName = (1 << 0),

        /// <summary>
        /// Email binds to PrimaryContact, not to a property named Email.
        /// </summary>
        [ResourceString(ResourceKeys.Email)] [BindingPath("PrimaryContact")] Email = (1 << 1),

        [ResourceString(ResourceKeys.PhoneNumber)] [BindingPath("PhoneNumber")] PhoneNumber = (1 << 2),

        [ResourceString(ResourceKeys.FirstName)] [BindingPath("FirstName")] FirstName = (1 << 3),

        [ResourceString(ResourceKeys.LastName)] [BindingPath("LastName")] LastName = (1 << 4),

        [ResourceString(ResourceKeys.Nickname)] [BindingPath("Nickname")] Nickname = (1 << 5),

        [ResourceString(ResourceKeys.Address)] [BindingPath("Address")] Address = (1 << 6),

        /// <summary>
        /// Category binds through the nested path Source.Category.
        /// </summary>
        [ResourceString(ResourceKeys.Category)] [BindingPath("Source.Category")] Category = (1 << 7),

        [ResourceString(ResourceKeys.Relevance)] [BindingPath("Relevance")] Relevance = (1 << 8),
    }
}
