/*
 * Pairs a license store with a validator. Reading the status validates whatever the store returns,
 * and installing validates first and saves only when access is allowed, so a rejected license
 * never overwrites the stored one.
 */
namespace NortaNo.Windows.Core.Licensing;

public sealed class NortaNoLicenseManager
{
    private readonly ILicenseStore store;
    private readonly NortaNoLicenseValidator validator;

    public NortaNoLicenseManager(ILicenseStore store, NortaNoLicenseValidator validator)
    {
        this.store = store;
        this.validator = validator;
    }

    public NortaNoLicenseValidationResult GetStatus()
    {
        return validator.Validate(store.Load());
    }

    public SignedNortaNoLicense? GetSavedLicense()
    {
        return store.Load();
    }

    public NortaNoLicenseValidationResult Install(SignedNortaNoLicense license)
    {
        var result = validator.Validate(license);
        // The result is returned even when it is rejected, so callers can report why.
        if (result.IsAccessAllowed)
        {
            store.Save(license);
        }

        return result;
    }

    public void Clear()
    {
        store.Clear();
    }
}
