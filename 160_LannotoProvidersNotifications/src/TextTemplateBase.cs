namespace Lannoto.Providers.Notifications
{
    using System;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// The members of a runtime text template's (T4) generated base class that the e-mail
    /// templates use: the output buffer, Write, and culture-invariant value formatting.
    /// </summary>
    public abstract class TextTemplateBase
    {
        private StringBuilder generationEnvironment;
        private readonly ToStringInstanceHelper toStringHelper = new ToStringInstanceHelper();

        protected StringBuilder GenerationEnvironment
        {
            get { return this.generationEnvironment ?? (this.generationEnvironment = new StringBuilder()); }
            set { this.generationEnvironment = value; }
        }

        public ToStringInstanceHelper ToStringHelper
        {
            get { return this.toStringHelper; }
        }

        public void Write(string textToAppend)
        {
            if (!string.IsNullOrEmpty(textToAppend))
            {
                this.GenerationEnvironment.Append(textToAppend);
            }
        }

        public class ToStringInstanceHelper
        {
            private IFormatProvider formatProvider = CultureInfo.InvariantCulture;

            public string ToStringWithCulture(object objectToConvert)
            {
                if (objectToConvert == null)
                {
                    throw new ArgumentNullException(nameof(objectToConvert));
                }

                var convertible = objectToConvert as IConvertible;
                return convertible != null ? convertible.ToString(this.formatProvider) : objectToConvert.ToString();
            }
        }
    }
}
