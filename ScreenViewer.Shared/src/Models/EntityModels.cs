namespace ScreenViewer.Shared.Models;

// Navigation targets of the broker's stored models; each stands beside its Guid key.
public class User
{
    public Guid Id { get; set; }
}

public class Tenant
{
    public Guid Id { get; set; }
}

public class Group
{
    public Guid Id { get; set; }
}

public class Device
{
    public Guid Id { get; set; }
}
