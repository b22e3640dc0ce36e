/*
 * Supplies a fixed seed catalogue of 27 task templates and 14 daily rules as static lists. It has
 * factories that turn them into TaskDefinition, DailyRule and StoreSettings entities for a given
 * store id and timestamp. Row ids come from the caller's idFactory, which receives each template
 * id. CreateStoreScopedId is one such mapping: it hashes the store id bytes followed by the
 * template id bytes with SHA-256 and keeps the first 16 of the 32 hash bytes as the Guid. Swapping
 * the two inputs gives a different id. The lists are built once, when the class is first used, by
 * the Daily, Weekly and Rule helpers.
 */
using System.Security.Cryptography;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Domain.Templates;

public static class ZalderelProductionTemplate
{
    /// <summary>
    /// A constant instant, unlike the current time, so anything stamped with it gets the same value
    /// on every run.
    /// </summary>
    public static readonly DateTime OriginalTaskCatalogTimestampUtc = new(2026, 08, 28, 00, 00, 00, DateTimeKind.Utc);

    /// <summary>
    /// Holds eight morning, four day and eight closing daily items, then seven weekly items, one
    /// per weekday. Template ids use leading digit 1, 2 or 3 for the daily blocks and 4 for weekly
    /// items. DisplayOrder steps by 10 within each daily block. Repeated names, such as the three
    /// day-block checks at 11:00, 15:00 and 19:00, are separate templates told apart by id, order
    /// and time. Changing a template id changes what idFactory derives from it, so rows seeded
    /// earlier would no longer match.
    /// </summary>
    public static IReadOnlyList<ProductionTaskTemplateItem> Tasks { get; } = new[]
    {
        Daily("10000000-0000-0000-0000-000000000001", "Прочитал ежедневные правила", TaskDayBlock.Morning, 10),
        Daily("10000000-0000-0000-0000-000000000002", "Посчитать кассу", TaskDayBlock.Morning, 20),
        Daily("10000000-0000-0000-0000-000000000003", "Открыть смену", TaskDayBlock.Morning, 30),
        Daily("10000000-0000-0000-0000-000000000004", "Вылить осушитель / налить увлажнитель", TaskDayBlock.Morning, 40),
        Daily("10000000-0000-0000-0000-000000000005", "Утренний замер температуры и влажности", TaskDayBlock.Morning, 50, TaskExecutionType.TemperatureHumidity),
        Daily("10000000-0000-0000-0000-000000000006", "Проверка порядка в торговом зале", TaskDayBlock.Morning, 60),
        Daily("10000000-0000-0000-0000-000000000007", "Включить телевизор, Sega", TaskDayBlock.Morning, 70),
        Daily("10000000-0000-0000-0000-000000000008", "Контроль порядка на столе", TaskDayBlock.Morning, 80),
        Daily("20000000-0000-0000-0000-000000000001", "Проверка онлайн-заказов", TaskDayBlock.Day, 10, scheduledTime: new TimeOnly(11, 00)),
        Daily("20000000-0000-0000-0000-000000000002", "Контроль пыли на музыкальных инструментах", TaskDayBlock.Day, 20, scheduledTime: new TimeOnly(12, 00)),
        Daily("20000000-0000-0000-0000-000000000003", "Проверка онлайн-заказов", TaskDayBlock.Day, 30, scheduledTime: new TimeOnly(15, 00)),
        Daily("20000000-0000-0000-0000-000000000004", "Проверка онлайн-заказов", TaskDayBlock.Day, 40, scheduledTime: new TimeOnly(19, 00)),
        Daily("30000000-0000-0000-0000-000000000001", "Вылить воду из кондиционера в учебном классе", TaskDayBlock.Closing, 10),
        Daily("30000000-0000-0000-0000-000000000002", "Вылить осушитель / налить увлажнитель", TaskDayBlock.Closing, 20),
        Daily("30000000-0000-0000-0000-000000000003", "Вечерний замер температуры и влажности", TaskDayBlock.Closing, 30, TaskExecutionType.TemperatureHumidity),
        Daily("30000000-0000-0000-0000-000000000004", "Проверка порядка в торговом зале", TaskDayBlock.Closing, 40),
        Daily("30000000-0000-0000-0000-000000000005", "Выключить телевизор, Sega", TaskDayBlock.Closing, 50),
        Daily("30000000-0000-0000-0000-000000000006", "Контроль порядка на столе", TaskDayBlock.Closing, 60),
        Daily("30000000-0000-0000-0000-000000000007", "Посчитать кассу", TaskDayBlock.Closing, 70),
        Daily("30000000-0000-0000-0000-000000000008", "Закрыть смену", TaskDayBlock.Closing, 80),
        Weekly("40000000-0000-0000-0000-000000000001", DayOfWeek.Monday, "Настройка акустических гитар"),
        Weekly("40000000-0000-0000-0000-000000000002", DayOfWeek.Tuesday, "Настройка классических гитар"),
        Weekly("40000000-0000-0000-0000-000000000003", DayOfWeek.Wednesday, "Настройка электрогитар"),
        Weekly("40000000-0000-0000-0000-000000000004", DayOfWeek.Thursday, "Протирка пыли на всех инструментах"),
        Weekly("40000000-0000-0000-0000-000000000005", DayOfWeek.Friday, "Настройка акустических гитар"),
        Weekly("40000000-0000-0000-0000-000000000006", DayOfWeek.Saturday, "Настройка классических гитар"),
        Weekly("40000000-0000-0000-0000-000000000007", DayOfWeek.Sunday, "Настройка электрогитар")
    };

    /// <summary>
    /// Fourteen rules ordered 10 to 140 in steps of 10, with ids sharing one prefix and numbered 1
    /// to 14.
    /// </summary>
    public static IReadOnlyList<ProductionDailyRuleTemplateItem> Rules { get; } = new[]
    {
        Rule("71000000-0000-0000-0000-000000000001", 10, "Оплата", "При покупке от 10 000 ₽ крайне желательно предлагать оплату по QR-коду или наличными. На меньшие суммы — также по возможности предлагать QR/наличные."),
        Rule("71000000-0000-0000-0000-000000000002", 20, "Фото покупателей", "При хорошей/значимой покупке обязательно предлагать покупателю сфотографироваться с приобретённым инструментом или оборудованием."),
        Rule("71000000-0000-0000-0000-000000000003", 30, "Отзывы", "После покупки обязательно просить оставить отзыв. Лучше предложить сделать это прямо в магазине, пока товар упаковывается."),
        Rule("71000000-0000-0000-0000-000000000004", 40, "Социальные сети", "Каждому покупателю рассказывать о группах ВКонтакте и Telegram и предлагать подписаться."),
        Rule("71000000-0000-0000-0000-000000000005", 50, "Посетители магазина", "Каждый день фиксировать общее количество посетителей магазина на установленном листе учёта."),
        Rule("71000000-0000-0000-0000-000000000006", 60, "Дополнительные продажи", "При продаже инструмента обязательно предлагать сопутствующие товары. Базовый комплект: чехол, стойка, запасные струны, тюнер. Дополнительно — медиаторы, кабели, ремни и другие подходящие аксессуары."),
        Rule("71000000-0000-0000-0000-000000000007", 70, "Студия Аккорд", "Не забывать рассказывать покупателям об обучении и предлагать абонементы школы. Объяснять преимущества обучения. Если клиент сомневается, покупать ли гитару, рассказывать об актуальном предложении с возможностью предоставления инструмента для обучения на месяц бесплатно."),
        Rule("71000000-0000-0000-0000-000000000008", 80, "Бесплатная отстройка купленных у нас гитар", "Для гитар, приобретённых в магазине, бесплатно выполняется базовая отстройка: регулировка анкера и отстройка мензуры. Более серьёзные работы оплачиваются отдельно: обработка ладов и торцов, работы с порожками, замена струн и другие ремонтные работы."),
        Rule("71000000-0000-0000-0000-000000000009", 90, "Приём инструмента в ремонт или обслуживание", "Перед приёмом обязательно внимательно осмотреть инструмент. Все имеющиеся сколы, трещины, царапины и другие повреждения сфотографировать и отправить клиенту в переписку до начала работ, чтобы исходное состояние было зафиксировано."),
        Rule("71000000-0000-0000-0000-000000000010", 100, "Цена магазина и цена сайта", "Цена в магазине может отличаться от цены на сайте. Если покупатель просит продать по цене сайта — сначала согласовать с владельцем. Если владелец не отвечает, можно оформить покупку по цене сайта через предусмотренный интернет-заказ. В первую очередь объяснить различие цен разными закупочными условиями, логистикой и интернет-акциями либо предложить более выгодную альтернативу из наличия. При разнице с сайтом более 10% продажа по сниженной цене не учитывается для процента сотрудника без отдельного согласования."),
        Rule("71000000-0000-0000-0000-000000000011", 110, "Спорные ситуации с клиентами", "Не вступать в конфликт и не спорить. Общаться спокойно и стараться решить вопрос в пользу клиента в разумных пределах. При серьёзном конфликте, дорогостоящем товаре или ситуации, которая может повлечь существенные расходы магазина, — сразу звонить владельцу."),
        Rule("71000000-0000-0000-0000-000000000012", 120, "Скидки и подарки", "Допускается использовать скидку до 5% как аргумент для завершения сделки, но не предлагать её всем подряд. Дополнительно покупатель может получить 3% бонусами после регистрации в бонусной программе. По возможности вместо прямой скидки лучше использовать разумный подарок: чехол, струны, медиатор или другой аксессуар в зависимости от стоимости основной покупки."),
        Rule("71000000-0000-0000-0000-000000000013", 130, "Розыгрыш гитары", "Зарегистрированным покупателям напоминать, что покупки от 2 000 ₽ автоматически участвуют в розыгрыше гитары. Анонсы и прямой эфир розыгрыша проходят каждый месяц в группе ВКонтакте."),
        Rule("71000000-0000-0000-0000-000000000014", 140, "Регистрация покупателей", "По возможности регистрировать покупателей в системе и обязательно рассказывать о бонусной программе и её преимуществах.")
    };

    /// <summary>
    /// Returns one new, active TaskDefinition for each of the 27 templates in catalogue order, with
    /// timestampUtc as both creation and update time. Fields the template lacks keep the entity
    /// defaults: no assigned employee, unit or number bounds, fractions allowed, answer required,
    /// text limit 2000 and not deleted. ToArray runs the projection at once, so idFactory is called
    /// once per template before returning.
    /// </summary>
    public static IReadOnlyList<TaskDefinition> CreateTaskDefinitions(
        Guid storeLocationId,
        Func<Guid, Guid> idFactory,
        DateTime timestampUtc)
    {
        return Tasks.Select(item => new TaskDefinition
        {
            Id = idFactory(item.TemplateId),
            StoreLocationId = storeLocationId,
            Name = item.Name,
            Description = item.Description,
            IsActive = true,
            DisplayOrder = item.DisplayOrder,
            DayBlock = item.DayBlock,
            ExecutionType = item.ExecutionType,
            ScheduleType = item.ScheduleType,
            ScheduledTime = item.ScheduledTime,
            ScheduledDayOfWeek = item.ScheduledDayOfWeek,
            ScheduledDayOfMonth = item.ScheduledDayOfMonth,
            MonthlyWindowDays = item.MonthlyWindowDays,
            OneTimeDate = item.OneTimeDate,
            CreatedAtUtc = timestampUtc,
            UpdatedAtUtc = timestampUtc
        }).ToArray();
    }

    /// <summary>
    /// Works like CreateTaskDefinitions for the 14 rules. IsDeleted stays false and ArchivedAtUtc
    /// null from the entity defaults.
    /// </summary>
    public static IReadOnlyList<DailyRule> CreateDailyRules(
        Guid storeLocationId,
        Func<Guid, Guid> idFactory,
        DateTime timestampUtc)
    {
        return Rules.Select(item => new DailyRule
        {
            Id = idFactory(item.TemplateId),
            StoreLocationId = storeLocationId,
            DisplayOrder = item.DisplayOrder,
            Title = item.Title,
            Body = item.Body,
            IsActive = true,
            CreatedAtUtc = timestampUtc,
            UpdatedAtUtc = timestampUtc
        }).ToArray();
    }

    /// <summary>
    /// Every value set here equals the StoreSettings default, so the result differs from a bare new
    /// StoreSettings only in store id and timestamps. Setting them here keeps seeded values
    /// unchanged if those defaults change.
    /// </summary>
    public static StoreSettings CreateDefaultSettings(Guid storeLocationId, DateTime timestampUtc)
    {
        return new StoreSettings
        {
            StoreLocationId = storeLocationId,
            AutostartEnabled = true,
            TrayEnabled = false,
            ForbidPreviousDayCompletion = true,
            DailyTasksModuleEnabled = true,
            ClimateModuleEnabled = true,
            InternalTasksModuleEnabled = true,
            CreatedAtUtc = timestampUtc,
            UpdatedAtUtc = timestampUtc
        };
    }

    /// <summary>
    /// Builds a daily template with no description, a Checkbox answer unless given and no time
    /// unless given. The caller passes block before order, but the record takes DisplayOrder before
    /// DayBlock, and the positional call here handles that swap. Weekday, day of month and one-time
    /// date stay null, and MonthlyWindowDays is 1.
    /// </summary>
    private static ProductionTaskTemplateItem Daily(
        string id,
        string name,
        TaskDayBlock block,
        int order,
        TaskExecutionType executionType = TaskExecutionType.Checkbox,
        TimeOnly? scheduledTime = null) =>
        new(
            Guid.Parse(id),
            name,
            null,
            order,
            block,
            executionType,
            TaskScheduleType.Daily,
            scheduledTime);

    /// <summary>
    /// All seven weekly templates share DisplayOrder 10, the Scheduled block and a Checkbox answer.
    /// The weekday is passed by name because ScheduledTime, which comes before it, is skipped.
    /// </summary>
    private static ProductionTaskTemplateItem Weekly(string id, DayOfWeek day, string name) =>
        new(
            Guid.Parse(id),
            name,
            null,
            10,
            TaskDayBlock.Scheduled,
            TaskExecutionType.Checkbox,
            TaskScheduleType.Weekly,
            ScheduledDayOfWeek: day);

    /// <summary>
    /// The same store and template always give the same id, and other stores get other ids, so a
    /// store's seeded row can be found again by this id.
    /// </summary>
    public static Guid CreateStoreScopedId(Guid storeLocationId, Guid templateId) =>
        new(SHA256.HashData([.. storeLocationId.ToByteArray(), .. templateId.ToByteArray()])[..16]);

    /// <summary>
    /// Guid.Parse throws FormatException on a malformed id. These helpers run inside the static
    /// initializers, so a bad string would surface as a TypeInitializationException on first use of
    /// the class.
    /// </summary>
    private static ProductionDailyRuleTemplateItem Rule(string id, int displayOrder, string title, string body) =>
        new(Guid.Parse(id), displayOrder, title, body);
}

/// <summary>
/// A positional record, so items with equal fields compare equal. Its optional parameters let Daily
/// and Weekly leave out the scheduling fields they do not use.
/// </summary>
public sealed record ProductionTaskTemplateItem(
    Guid TemplateId,
    string Name,
    string? Description,
    int DisplayOrder,
    TaskDayBlock DayBlock,
    TaskExecutionType ExecutionType,
    TaskScheduleType ScheduleType,
    TimeOnly? ScheduledTime = null,
    DayOfWeek? ScheduledDayOfWeek = null,
    int? ScheduledDayOfMonth = null,
    DateOnly? OneTimeDate = null,
    int MonthlyWindowDays = 1);

/// <summary>
/// Has only id, order, title and body; CreateDailyRules adds the store id, active flag and
/// timestamps.
/// </summary>
public sealed record ProductionDailyRuleTemplateItem(
    Guid TemplateId,
    int DisplayOrder,
    string Title,
    string Body);
