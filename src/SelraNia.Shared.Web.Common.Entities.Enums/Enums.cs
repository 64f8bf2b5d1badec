namespace SelraNia.Shared.Web.Common.Entities.Enums
{
    /// <summary>
    /// Keys for the item properties read and written through GetProperty and SetProperty.
    /// </summary>
    public enum ItemPropertiesEnum
    {
        /// <summary>
        /// The sub items: "DocID|Subject||DocID|Subject".
        /// </summary>
        SubItemIDs,

        /// <summary>
        /// The sub items created: "DocID|PrincipalID||DocID|PrincipalID".
        /// </summary>
        SubsCreateIDs,

        /// <summary>
        /// Set to the FlowType name, and only when it is not None.
        /// </summary>
        Subtaskflow,

        /// <summary>
        /// Set only when true, so a missing property means false.
        /// </summary>
        IsQuickDoc,

        SplitToRecipients
    }

    /// <summary>
    /// Field data types (CustomFieldDataType) as the global and connected date fields name them.
    /// </summary>
    public enum FieldDataTypes
    {
        /// <summary>
        /// Same number as DataTypesEnum.DateOnly, because both enums name the same stored type
        /// numbers.
        /// </summary>
        LookupGallery = 2,
        Username = 7
    }

    /// <summary>
    /// Field data types (CustomFieldDataType) as the calculated fields name them.
    /// </summary>
    public enum DataTypesEnum
    {
        DateOnly = 2,
        Number = 3,
        HyperLink = 4,
        MultipleChoice = 5,
        ComboBox = 6,
        SingleLineText = 10
    }

    public enum TemplateDurations
    {
        /// <summary>
        /// A template Duration of 1 makes connected date fields store date and time.
        /// </summary>
        Hours = 1
    }

    public enum DurationEnum
    {
        Component = 1
    }

    public enum FieldUsages
    {
        ForConvert = 2
    }

    public enum CopyUserWhen
    {
        Creation = 1,
        Updating = 2
    }
}
