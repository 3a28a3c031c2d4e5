using System.Text.Json;
using System.Text.Json.Serialization;
using PellaNia.Tracker.Telemetry;

namespace PellaNia.Tracker.Core;

/// Место отправления/назначения: город + компания. Id — внутренние имена игры (стабильны между версиями),
/// названия — для показа. Любое поле может быть неизвестно.
public sealed record Place(string? CityId, string? City, string? CompanyId, string? Company);

/// Завершение заказа — тело отчёта для хаба. Сериализуется без нулевых полей.
public sealed record JobPayload
{
    /// id строки хаба, выбранной водителем до начала.
    public required string ClientJobId { get; init; }

    /// Игра: "ets2" или "ats".
    public required string Game { get; init; }

    /// "delivered" или "cancelled".
    public required string Status { get; init; }

    /// <summary>
    /// Required and never null; the mapper returns no payload at all when the cargo name is empty,
    /// so a report always carries a cargo.
    /// </summary>
    public required string CargoId { get; init; }
    public required string Cargo { get; init; }

    /// Масса груза, кг; 0/нет — прочерк в хабе.
    public float? CargoMassKg { get; init; }

    /// <summary>
    /// Null when every city and company field of the job is empty; inside a non-null place, empty
    /// parts are null.
    /// </summary>
    public Place? Source { get; init; }
    public Place? Destination { get; init; }
    /// <summary>
    /// Null when brand, model and plate are all empty; odometer and wear come from the finishing
    /// snapshot.
    /// </summary>
    public TruckInfo? Truck { get; init; }

    /// Стартовая ворлд-точка (game units); только при доставке.
    public WorldPoint? SourcePos { get; init; }

    /// Финальная ворлд-точка (game units); только при доставке.
    public WorldPoint? DestinationPos { get; init; }

    /// Максимальная скорость за заказ, км/ч; нет — прочерк в хабе.
    public float? MaxSpeedKph { get; init; }

    /// Путь — точки [x, z] (игровые единицы), порядок start -> end; меньше двух точек — нет.
    public IReadOnlyList<int[]>? Route { get; init; }

    /// Название рынка; пусто — нет.
    public string? Market { get; init; }

    /// Special job — задание по ветке рынка.
    public bool SpecialJob { get; init; }

    /// План по заказу, км; 0/нет — прочерк.
    public int? PlannedDistanceKm { get; init; }

    /// Фактическое расстояние, км (JobDeliveredDistanceKm); только при доставке, 0/нет — прочерк.
    public float? DistanceKm { get; init; }

    /// Доход по заказу, целые; 0 — нет.
    public long? Income { get; init; }

    /// Выручка по доставке (JobDeliveredRevenue), целые; только при доставке.
    public long? Revenue { get; init; }

    /// Сумма к списанию за отмену (JobCancelledPenalty), целые; только при отмене.
    public long? CancelPenalty { get; init; }

    /// Сумма штрафов за заказ; 0 — нет.
    public long? FinesTotal { get; init; }

    /// Повреждение груза, [0..1]: в доставлено — JobDeliveredCargoDamage, при отмене — последний известный Damage.
    public float? CargoDamage { get; init; }

    /// Опыт за заказ, очки; только при доставке.
    public int? Xp { get; init; }

    /// UTC; нет, если не засёк запуск.
    public DateTimeOffset? StartedAt { get; init; }

    /// UTC; момент фиксации события трекером.
    public required DateTimeOffset FinishedAt { get; init; }

    /// Игровая минута старта (JobStartingTimeMinutes); только при доставке, нет, если не знаем.
    public int? GameStartMinute { get; init; }

    /// Игровая минута закрытия заказа (JobFinishedTimeMinutes); только при доставке, нет, если не знаем.
    public int? GameFinishMinute { get; init; }
}

/// <summary>
/// Shared serializer settings for every hub report.
/// </summary>
public static class HubJson
{
    /// <summary>
    /// Web defaults give camelCase names, so ClientJobId is written as clientJobId; null members
    /// are dropped, so unknown values leave no key at all rather than a null.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
