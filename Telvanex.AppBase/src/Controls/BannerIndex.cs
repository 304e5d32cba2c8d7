using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Telvanex.Base.Controls
{
    /// <summary>
    /// Ist der Index der Bannerbox und beschreibt die Bannerkampange
    /// </summary>
    /// <remarks>
    /// Das BannerBox-Modul wählt aus dem Index ein BannerItem zufällig aus.
    /// Hinweis: Es sind keine Property-Change-Events im Fall von Bannerbox sinnvoll.
    /// </remarks>
    [DataContract]
    public class BannerIndex
    {
        /// <summary>
        /// Starts with an empty list so a new index built in code has no null Banners; SelectItem
        /// still checks for null.
        /// </summary>
        public BannerIndex()
        {
            Banners = new List<BannerItem>();
        }

        [DataMember]
        public IList<BannerItem> Banners { get; set; }
    }

    /// <summary>
    /// Ist das Banner, das bei der Oberfläche der Software angezeigt werden soll
    /// </summary>
    [DataContract]
    public class BannerItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private DateTime? expirationDate;
        private Uri imageUri;
        private Uri landingpageUri;

        /// <summary>
        /// Null means the banner never expires. Nullable Equals compares values, so setting an
        /// equal date raises no event.
        /// </summary>
        [DataMember]
        public DateTime? ExpirationDate    
        { 
            get
            {
                return expirationDate;
            }
            set
            {
                if (value.Equals(expirationDate))
                {
                    return;
                }
                expirationDate = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Loaded by BannerBoxVM through a BitmapImage.
        /// </summary>
        [DataMember]
        public Uri ImageUri
        { 
            get
            {
                return imageUri;
            }
            set
            {
                if (object.Equals(value, imageUri))
                {
                    return;
                }
                imageUri = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// The click target of the banner, if it is an address that NetUtils.IsHttp accepts.
        /// </summary>
        [DataMember]
        public Uri LandingpageUri 
        {
            get
            {
                return landingpageUri;
            }
            set
            {
                if (object.Equals(value, landingpageUri))
                {
                    return;
                }
                landingpageUri = value;
                OnPropertyChanged();
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
