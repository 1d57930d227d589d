// Stand-in for the Butler identity service's HTTP API: an in-memory store with only the endpoints
// that the admin module calls. People, org units, seeded roles and integration audiences come from
// seed.json beside this file; everything else is what the store was sent.
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var store = JsonSerializer.Deserialize<Store>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), JsonSerializerOptions.Web)!;
var gate = new SemaphoreSlim(1);

// Every request needs a bearer token; requests are served one at a time, so the store needs no locks.
app.Use(async (context, next) =>
{
    if (!context.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await gate.WaitAsync();
    try
    {
        await next(context);
    }
    finally
    {
        gate.Release();
    }
});

var accounts = app.MapGroup("/site/api/v1/account");
accounts.MapGet("/search", () => new { items = store.Accounts });
accounts.MapGet("/get", (Guid accountId) => Found(store.Accounts.Find(account => account.Id == accountId)));
accounts.MapPost("/create", (AccountCreate body) =>
{
    store.Accounts.Add(new Account(body.Id, body.UserName, body.Email?.Value, body.DomainLogin?.Value, body.Type));
    return new { password = Secret(12) };
});
accounts.MapPost("/delete", (Body body) =>
{
    if (store.Accounts.RemoveAll(account => account.Id == body.AccountId) == 0)
    {
        return Results.NotFound();
    }

    store.Members.RemoveWhere(member => member.UserId == body.AccountId);
    return Results.NoContent();
});

var roles = app.MapGroup("/service/api/v1/roles");
roles.MapGet("", () => store.Roles);
roles.MapGet("/orgUnits", () => store.OrgUnits);
roles.MapPost("/create", (Body body) =>
{
    var role = new Role(Guid.NewGuid(), body.Name ?? "", true, true, true);
    store.Roles.Add(role);
    return role;
});
roles.MapPost("/delete", (Body body) =>
{
    if (store.Roles.RemoveAll(role => role.Id == body.RoleId) == 0)
    {
        return Results.NotFound();
    }

    store.Bindings.RemoveWhere(binding => binding.RoleId == body.RoleId);
    store.Members.RemoveWhere(member => member.RoleId == body.RoleId);
    return Results.NoContent();
});
roles.MapGet("/bindings", () => store.Bindings.Select(binding =>
{
    var role = store.Roles.Find(candidate => candidate.Id == binding.RoleId)!;
    return new { roleInfo = new { role.Id, role.Name }, orgUnitInfo = OrgUnit(binding.OrgUnitId) };
}));
roles.MapGet("/{roleId:guid}/direct-users", (Guid roleId) => RoleExists(roleId)
    ? Results.Ok(store.People.Where(person => IsMember(roleId, person.Id))
        .Select(person => new Holder(person.Id, person.Name, person.FullName, person.Email, person.DomainLogin, null)))
    : Results.NotFound());
roles.MapGet("/{roleId:guid}/system-accounts", (Guid roleId) => RoleExists(roleId)
    ? Results.Ok(store.Accounts.Where(account => IsMember(roleId, account.Id))
        .Select(account => new Holder(account.Id, account.UserName, null, account.Email, account.DomainLogin, account.Type)))
    : Results.NotFound());
roles.MapGet("/{roleId:guid}/bindings/{orgUnitId:guid}/users", (Guid roleId, Guid orgUnitId) =>
    RoleExists(roleId) && OrgUnit(orgUnitId) is { } unit
        ? Results.Ok(store.People.Where(person => OrgUnit(person.OrgUnitId)!.Path.StartsWith(unit.Path, StringComparison.Ordinal))
            .Select(person => person.View))
        : Results.NotFound());
roles.MapGet("/users", (string? search) => store.People.Select(person => person.View)
    .Concat(store.Accounts.Select(account => new PersonView(account.Id, account.UserName, null, account.Email, account.DomainLogin)))
    .Where(person => Matches(search, person.Name, person.Email, person.DomainLogin)));
roles.MapPost("/{roleId:guid}/direct-users/add", (Guid roleId, Body body) =>
    RoleExists(roleId) && UserExists(body.UserId) ? Done(store.Members.Add((roleId, body.UserId))) : Results.NotFound());
roles.MapPost("/{roleId:guid}/direct-users/remove", (Guid roleId, Body body) =>
    store.Members.Remove((roleId, body.UserId)) ? Results.NoContent() : Results.NotFound());
roles.MapPost("/{roleId:guid}/update-composition", (Guid roleId, Body body) =>
{
    Guid[] userIds = body.ManualUserIds ?? [], orgUnitIds = body.OrgUnitIds ?? [];
    if (!RoleExists(roleId) || !userIds.All(UserExists) || !orgUnitIds.All(id => OrgUnit(id) is not null))
    {
        return Results.NotFound();
    }

    store.Members.RemoveWhere(member => member.RoleId == roleId);
    store.Members.UnionWith(userIds.Select(userId => (roleId, userId)));
    store.Bindings.RemoveWhere(binding => binding.RoleId == roleId);
    store.Bindings.UnionWith(orgUnitIds.Select(orgUnitId => (roleId, orgUnitId)));
    return Results.NoContent();
});
roles.MapPost("/bind", (Body body) => RoleExists(body.RoleId) && OrgUnit(body.OrgUnitId) is not null
    ? Done(store.Bindings.Add((body.RoleId, body.OrgUnitId)))
    : Results.NotFound());
roles.MapPost("/unbind", (Body body) =>
    store.Bindings.Remove((body.RoleId, body.OrgUnitId)) ? Results.NoContent() : Results.NotFound());

var allowlist = app.MapGroup("/site/api/v1/oidcAllowlist");
allowlist.MapPost("/search", (Body body) => new
{
    enabled = store.AllowlistEnabled,
    items = store.People.Where(person => store.Allowlist.Contains(person.Id) && Matches(body.Search, person.Name, person.Email))
        .Select(Entry)
});
allowlist.MapPost("/get", (Body body) =>
    Found(store.Allowlist.Contains(body.PersonId) ? Entry(Person(body.PersonId)!) : null));
allowlist.MapPost("/people", (Body body) => new
{
    items = store.People.Where(person => Matches(body.Search, person.Name, person.Email, person.DomainLogin))
        .Select(person => new
        {
            person.Id, person.Name, description = person.Email, isAvailable = !store.Allowlist.Contains(person.Id)
        })
});
allowlist.MapPost("/add", (Body body) =>
{
    if (Person(body.PersonId) is not { } person)
    {
        return Results.NotFound();
    }

    store.Allowlist.Add(person.Id);
    return Results.Ok(Entry(person));
});
allowlist.MapPost("/remove", (Body body) =>
    store.Allowlist.Remove(body.PersonId) ? Results.NoContent() : Results.NotFound());
allowlist.MapPost("/setEnabled", (Body body) => new { enabled = store.AllowlistEnabled = body.Enabled });

var integration = app.MapGroup("/site/api/v1/integrationClients");
integration.MapPost("/audiences", () => new { items = store.Audiences.Select(audience => new { audience.Id, audience.Name }) });
integration.MapPost("/search", () => new { items = store.Clients });
integration.MapPost("/get", (Body body) => Found(Client(body.ClientId)));
integration.MapPost("/create", (Body body) =>
{
    if (store.Audiences.Find(audience => audience.Id == body.Audience) is not { } audience)
    {
        return Results.NotFound();
    }

    var client = new Client(Guid.NewGuid(), $"integration-{Secret(6)}", body.Name ?? "", audience.Id, audience.Scope);
    store.Clients.Add(client);
    return Results.Ok(client);
});
integration.MapPost("/issue", (Body body) =>
{
    if (Client(body.ClientId) is not { } client)
    {
        return Results.NotFound();
    }

    if (!client.Active)
    {
        return Results.Conflict();
    }

    var token = new Token(Guid.NewGuid(), client.Id, body.Name ?? "", DateTimeOffset.UtcNow);
    store.Tokens.Add(token);
    return Results.Ok(new { token.Id, token.Name, accessToken = Secret(32) });
});
integration.MapPost("/tokens", (Body body) => Client(body.ClientId) is null
    ? Results.NotFound()
    : Results.Ok(new { items = store.Tokens.Where(token => token.ClientId == body.ClientId).Select(TokenView) }));
integration.MapPost("/revoke", (Body body) =>
{
    if (store.Tokens.Find(token => token.Id == body.TokenId) is not { } token)
    {
        return Results.NotFound();
    }

    token.RevokedAt ??= DateTimeOffset.UtcNow;
    return Results.Ok(TokenView(token));
});
integration.MapPost("/revokeAll", (Body body) =>
{
    if (Client(body.ClientId) is null)
    {
        return Results.NotFound();
    }

    var active = store.Tokens.Where(token => token.ClientId == body.ClientId && token.RevokedAt is null).ToList();
    active.ForEach(token => token.RevokedAt = DateTimeOffset.UtcNow);
    return Results.Ok(new { revoked = active.Count });
});
integration.MapPost("/deactivate", (Body body) =>
{
    if (Client(body.ClientId) is not { } client)
    {
        return Results.NotFound();
    }

    client.Active = false;
    return Results.Ok(client);
});

app.Run();

IResult Found(object? value) => value is null ? Results.NotFound() : Results.Ok(value);
IResult Done(bool _) => Results.NoContent();
bool RoleExists(Guid roleId) => store.Roles.Exists(role => role.Id == roleId);
bool UserExists(Guid userId) => Person(userId) is not null || store.Accounts.Exists(account => account.Id == userId);
bool IsMember(Guid roleId, Guid userId) => store.Members.Contains((roleId, userId));
Person? Person(Guid id) => store.People.Find(person => person.Id == id);
OrgUnit? OrgUnit(Guid id) => store.OrgUnits.Find(unit => unit.Id == id);
Client? Client(Guid id) => store.Clients.Find(client => client.Id == id);
object Entry(Person person) => new
{
    id = person.Id, personId = person.Id, person.Name, person.Email, externalId = person.DomainLogin,
    search = $"{person.Name}\n{person.Email}"
};
object TokenView(Token token) => new
{
    token.Id, token.Name, active = token.RevokedAt is null && Client(token.ClientId)!.Active, token.CreatedAt, token.RevokedAt
};
static bool Matches(string? search, params string?[] values) => string.IsNullOrWhiteSpace(search) ||
    values.Any(value => value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true);
static string Secret(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

sealed class Store
{
    public required List<OrgUnit> OrgUnits { get; init; }
    public required List<Person> People { get; init; }
    public required List<Role> Roles { get; init; }
    public required List<Audience> Audiences { get; init; }
    public List<Account> Accounts { get; } = [];
    public HashSet<(Guid RoleId, Guid UserId)> Members { get; } = [];
    public HashSet<(Guid RoleId, Guid OrgUnitId)> Bindings { get; } = [];
    public HashSet<Guid> Allowlist { get; } = [];
    public bool AllowlistEnabled { get; set; }
    public List<Client> Clients { get; } = [];
    public List<Token> Tokens { get; } = [];
}

record OrgUnit(Guid Id, string Name, string Path);

record Person(Guid Id, string Name, string? FullName, string? Email, string? DomainLogin, Guid OrgUnitId)
{
    public PersonView View => new(Id, Name, FullName, Email, DomainLogin);
}

record PersonView(Guid Id, string Name, string? FullName, string? Email, string? DomainLogin);

record Role(Guid Id, string Name, bool CanBind, bool CanAssignDirectly, bool CanDelete);

record Audience(string Id, string Name, string Scope);

record Account(Guid Id, string UserName, string? Email, string? DomainLogin, string Type)
{
    public Guid AccountId => Id;
    public string Search => $"{UserName}\n{Email}\n{DomainLogin}";
}

record Holder(Guid UserId, string Name, string? FullName, string? Email, string? DomainLogin, string? AccountType)
{
    public string[] Sources => ["Manual"];
    public bool CanRemoveManual => true;
}

record Client(Guid Id, string ClientId, string Name, string Audience, string Scope)
{
    public bool Active { get; set; } = true;
}

record Token(Guid Id, Guid ClientId, string Name, DateTimeOffset CreatedAt)
{
    public DateTimeOffset? RevokedAt { get; set; }
}

record Wrapped(string Value);

record AccountCreate(Guid Id, string Type, string UserName, Wrapped? Email, Wrapped? DomainLogin);

/// <summary>Every field that a request body of this API can carry.</summary>
record Body(Guid AccountId, Guid RoleId, Guid OrgUnitId, Guid UserId, Guid PersonId, Guid ClientId, Guid TokenId,
    string? Name, string? Search, string? Audience, bool Enabled, Guid[]? ManualUserIds, Guid[]? OrgUnitIds);
