/*
 * Copies the personal details of one contact into bindable properties for a details page; each
 * property raises change notification when it is edited.
 */
using QuavaVex.Models.AddressBook;
using System;

using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.ViewModels
{
  public class DetailsPageViewModel : BindableBase
  {
    private string notes;
    private string homePage;
    private DateTime? birthday;
    private DateTime? anniversary;
    private string spouseName;
    private string familyNames;

    public DetailsPageViewModel(IContact contact)
    {
      // A null contact leaves every property at its default, null.
      if (contact == null)
        return;
      this.Notes = contact.PersonalNotes;
      this.HomePage = contact.HomeUrl;
      DateTime? personalBirthday = contact.PersonalBirthday;
      // A birthday equal to new DateTime(), 1 January 0001, is treated as unset and skipped; null
      // or any other date is copied. The same rule applies to the anniversary below.
      if (!personalBirthday.HasValue || personalBirthday.Value != new DateTime())
        this.Birthday = contact.PersonalBirthday;
      DateTime? personalAnniversary = contact.PersonalAnniversary;
      if (!personalAnniversary.HasValue || personalAnniversary.Value != new DateTime())
        this.Anniversary = contact.PersonalAnniversary;
      // Spouse and family names are copied as they are, including null or empty values.
      this.SpouseName = contact.PersonalSpouse;
      this.FamilyNames = contact.PersonalFamily;
    }

    public string Notes
    {
      get => this.notes;
      set => this.SetProperty<string>(ref this.notes, value, nameof (Notes));
    }

    public string HomePage
    {
      get => this.homePage;
      set => this.SetProperty<string>(ref this.homePage, value, nameof (HomePage));
    }

    public DateTime? Birthday
    {
      get => this.birthday;
      set => this.SetProperty<DateTime?>(ref this.birthday, value, nameof (Birthday));
    }

    public DateTime? Anniversary
    {
      get => this.anniversary;
      set => this.SetProperty<DateTime?>(ref this.anniversary, value, nameof (Anniversary));
    }

    public string SpouseName
    {
      get => this.spouseName;
      set => this.SetProperty<string>(ref this.spouseName, value, nameof (SpouseName));
    }

    public string FamilyNames
    {
      get => this.familyNames;
      set => this.SetProperty<string>(ref this.familyNames, value, nameof (FamilyNames));
    }
  }
}
