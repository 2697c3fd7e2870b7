// Stand-in for BepInEx ConfigurationManager's attributes class: per-setting flags, here whether only admins may change it.
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
