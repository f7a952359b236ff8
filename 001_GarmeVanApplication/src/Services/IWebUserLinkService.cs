namespace GarmeVan.Application.Services;

/// <summary>Yerel kullanıcılarla web kullanıcıları arasındaki bağlantılar.</summary>
public interface IWebUserLinkService
{
    /// <summary>Otomatik eşleştirme yapar; eşleştirilen kayıt sayısını döner.</summary>
    Task<int> AutoLinkAsync(CancellationToken cancellationToken = default);

    /// <summary>Yerel kullanıcıyı bir web kullanıcısına bağlar.</summary>
    Task<bool> LinkAsync(Guid appUserId, Guid webUserId, CancellationToken cancellationToken = default);

    /// <summary>Bağı kaldırır.</summary>
    Task<bool> UnlinkAsync(Guid appUserId, CancellationToken cancellationToken = default);
}
