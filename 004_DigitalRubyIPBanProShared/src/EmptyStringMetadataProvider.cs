using System;

using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Keeps a text field that a form posts empty as an empty string instead of null: the text columns of the
    /// database take no null, and a field cleared in a form (a list, a regex, an API key) must be saved as cleared
    /// </summary>
    public class EmptyStringMetadataProvider : IDisplayMetadataProvider
    {
        /// <inheritdoc />
        public void CreateDisplayMetadata(DisplayMetadataProviderContext context)
        {
            if (context.Key.ModelType == typeof(string))
            {
                context.DisplayMetadata.ConvertEmptyStringToNull = false;
            }
        }
    }
}
