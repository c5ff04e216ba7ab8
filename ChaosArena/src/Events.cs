/*
 * Defines the built-in catalog of arena events and the weighted random choice among them. Build
 * fills a list through Ev, which numbers each entry by its position and unpacks its RGB color. A
 * final pass then disables the camera-changing events and bars Teleport, Duel and WallsShift
 * effects from battle royale. The result is cached in All. Get, ByEffect and ByName scan All and
 * fall back to its first entry when nothing matches; Pick sums the weights of the entries
 * IsEligible accepts, then walks them again to choose one.
 */
using System.Drawing;

namespace ChaosArena
{
    /// <summary>
    /// None marks events that act only through their EventMods. In the catalog, only Meteor, Pizza,
    /// Roulette and Teleport entries get a nonzero PeriodMs; Hammer, WallsShift, Duel and None
    /// entries all use 0.
    /// </summary>
    public enum EventEffect { None, Meteor, Pizza, Roulette, Teleport, Hammer, WallsShift, Duel }

    // Модификаторы, которые событие накладывает на бойцов.
    public class EventMods
    {
        /// <summary>
        /// Multipliers default to 1 and LifestealFrac to 0, so a fresh EventMods changes nothing.
        /// Catalog entries set only the fields they alter, e.g. { SpeedMul = 0.6f } leaves damage,
        /// size, cooldown, spread and knockback at 1.
        /// </summary>
        public float SpeedMul = 1f;   // множитель скорости (все)
        public float DmgMul   = 1f;   // множитель входящего урона (все)
        public float SizeMul  = 1f;   // множитель размера (все)
        public float LifestealFrac = 0f; // доля урона, возвращаемая атакующему
        public bool  Invert;          // инверт управления
        public bool  Fog;             // туман войны
        public bool  NoRegen;         // запрет регена
        public bool  WeaponLock;      // смена оружия заблокирована
        public bool  ThirdPerson;     // вид от третьего лица
        /// <summary>
        /// Build disables any event that sets Chase or ThirdPerson, so Pick never chooses it,
        /// though Get and ByName still return it.
        /// </summary>
        public bool  Chase;
        public float CdMul = 1f;      // множитель кулдаунов стрельбы
        public float SpreadMul = 1f;  // множитель разброса
        public float KnockMul = 1f;   // множитель отдачи
    }

    /// <summary>
    /// Every field is public and mutable, and the lookups return the very instances stored in All.
    /// Changing a field, for example Disabled, therefore affects every later lookup and pick.
    /// </summary>
    public class EventDef
    {
        /// <summary>
        /// Set by Ev to the entry's index in the catalog, so All[i].Id equals i. The byte type
        /// allows at most 256 distinct ids.
        /// </summary>
        public byte   Id;
        public string Name;
        public string Desc;
        public int    DurMs;        // длительность эффекта
        /// <summary>
        /// Relative, not a percentage. An entry's chance in Pick is its Weight divided by the
        /// summed Weight of all entries eligible at that moment.
        /// </summary>
        public int    Weight;       // вес в жребии
        public Color  Color;
        public EventEffect Effect;
        public int    PeriodMs;     // период тика (волны и т.п.)
        /// <summary>
        /// Ev overwrites this default and substitutes a fresh EventMods when given null, so a
        /// catalog entry's Mods is never null.
        /// </summary>
        public EventMods Mods = new EventMods();
        /// <summary>
        /// Set only in Build's final pass. IsEligible rejects disabled entries, but they keep their
        /// Id and stay reachable by lookup.
        /// </summary>
        public bool Disabled;
        // true = событие участвует в Последней битве
        public bool BrAllowed = true;
    }

    /// <summary>Событие, идущее сейчас: до EndMs по часам симуляции.</summary>
    public class ActiveEvent
    {
        public EventDef Def;
        public long EndMs;
    }

    /// <summary>Встроенный каталог игровых событий.</summary>
    public static class Events
    {
        /// <summary>
        /// Unpacks a 0xRRGGBB integer into an opaque Color, and the masks discard any bits above
        /// the low 24. Example: 0x8FA6C4 gives R=143 (0x8F), G=166 (0xA6), B=196 (0xC4) with alpha
        /// 255.
        /// </summary>
        private static Color C(int rgb)
        {
            return Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }

        /// <summary>
        /// The order of calls fixes each Id. Inserting or moving an Ev call renumbers every entry
        /// after it, which changes what Get(id) and Pick's avoidId refer to.
        /// </summary>
        private static void Ev(System.Collections.Generic.List<EventDef> l, string name, string desc,
            int durMs, int weight, int rgb, EventMods mods, EventEffect effect, int periodMs)
        {
            EventDef d = new EventDef();
            // Count is read before Add, so the first entry gets Id 0, the second 1, and so on.
            d.Id = (byte)l.Count;
            d.Name = name;
            d.Desc = desc;
            d.DurMs = durMs;
            d.Weight = weight;
            d.Color = C(rgb);
            d.Mods = mods == null ? new EventMods() : mods;
            d.Effect = effect;
            d.PeriodMs = periodMs;
            l.Add(d);
        }

        private static EventDef[] Build()
        {
            // The capacity is only a starting size; the list grows past it if more entries are
            // added.
            System.Collections.Generic.List<EventDef> l = new System.Collections.Generic.List<EventDef>(120);

            // This first entry gets Id 0 and is also what Get, ByEffect, ByName and Pick return
            // when they find nothing. Placing another entry above it changes every fallback.
            Ev(l, "ВЯЗКИЙ ВОЗДУХ", "Все двигаются как в киселе", 10000, 9, 0x8FA6C4, new EventMods { SpeedMul = 0.6f }, EventEffect.None, 0);
            Ev(l, "БЕТОННЫЕ НОГИ", "Скорость −50%", 9000, 8, 0x8FA6C4, new EventMods { SpeedMul = 0.5f }, EventEffect.None, 0);
            Ev(l, "ЧЕРЕПАШИЙ ТЕМП", "Скорость −60%, зато урон +30%", 8000, 7, 0x8FA6C4, new EventMods { SpeedMul = 0.4f, DmgMul = 1.3f }, EventEffect.None, 0);
            Ev(l, "РАЗМИНКА", "Скорость +15%", 8000, 8, 0x9CFFB0, new EventMods { SpeedMul = 1.15f }, EventEffect.None, 0);
            Ev(l, "ЛЁГКИЕ НОГИ", "Скорость +25%", 9000, 9, 0x9CFFB0, new EventMods { SpeedMul = 1.25f }, EventEffect.None, 0);
            Ev(l, "ТУРБО-РЕЖИМ", "Скорость +35%", 9000, 9, 0x9CFFB0, new EventMods { SpeedMul = 1.35f }, EventEffect.None, 0);
            Ev(l, "ВЕТЕР В СПИНУ", "Скорость +45%", 9000, 8, 0x9CFFB0, new EventMods { SpeedMul = 1.45f }, EventEffect.None, 0);
            Ev(l, "КРОВАВАЯ СПЕШКА", "Скорость +60%, перезарядка −30%", 9000, 10, 0xFF8A6B, new EventMods { SpeedMul = 1.6f, CdMul = 0.7f }, EventEffect.None, 0);
            Ev(l, "ФОРСАЖ", "Скорость +80%", 8000, 8, 0xFF8A6B, new EventMods { SpeedMul = 1.8f }, EventEffect.None, 0);
            Ev(l, "СВЕРХЗВУК", "Скорость +110%, урон −20%", 7000, 6, 0xFF8A6B, new EventMods { SpeedMul = 2.1f, DmgMul = 0.8f }, EventEffect.None, 0);
            Ev(l, "ПОХМЕЛЬЕ", "Скорость −30%, разброс ×1.5", 8000, 7, 0x8FA6C4, new EventMods { SpeedMul = 0.7f, SpreadMul = 1.5f }, EventEffect.None, 0);
            Ev(l, "ЖЕЛЕЗНЫЕ КАБЛУКИ", "Скорость −45%, отбрасывание ×2", 8000, 6, 0x8FA6C4, new EventMods { SpeedMul = 0.55f, KnockMul = 2f }, EventEffect.None, 0);
            Ev(l, "ДВОЙНОЙ УРОН", "Любой урон ×2", 10000, 10, 0xFF5C7A, new EventMods { DmgMul = 2f }, EventEffect.None, 0);
            Ev(l, "ТРОЙНОЙ УРОН", "Любой урон ×3", 7000, 5, 0xFF3B5C, new EventMods { DmgMul = 3f }, EventEffect.None, 0);
            Ev(l, "УРОН +50%", "Урон ×1.5", 9000, 9, 0xFF5C7A, new EventMods { DmgMul = 1.5f }, EventEffect.None, 0);
            Ev(l, "БЕТОННЫЕ ПУЛИ", "Урон ×1.8, скорость −10%", 9000, 7, 0xFF5C7A, new EventMods { DmgMul = 1.8f, SpeedMul = 0.9f }, EventEffect.None, 0);
            Ev(l, "КРИТИЧЕСКИЙ ДЕНЬ", "Урон ×2.5", 8000, 5, 0xFF3B5C, new EventMods { DmgMul = 2.5f }, EventEffect.None, 0);
            Ev(l, "ПОДРЕЗАННЫЕ КРЫЛЬЯ", "Урон −40%", 8000, 6, 0x8FA6C4, new EventMods { DmgMul = 0.6f }, EventEffect.None, 0);
            Ev(l, "ВАТНЫЕ ПУЛИ", "Урон −50%", 8000, 5, 0x8FA6C4, new EventMods { DmgMul = 0.5f }, EventEffect.None, 0);
            Ev(l, "МЯГКИЕ ПУЛИ", "Урон −30%, скорость +20%", 8000, 6, 0x8FA6C4, new EventMods { DmgMul = 0.7f, SpeedMul = 1.2f }, EventEffect.None, 0);
            Ev(l, "АРМАГЕДДОН", "Урон ×3.5, регит не действует", 6000, 3, 0xFF1E3C, new EventMods { DmgMul = 3.5f, NoRegen = true }, EventEffect.None, 0);
            Ev(l, "ГИГАНТИЗМ", "Все выросли в 1.7 раза", 9000, 9, 0xCBA0FF, new EventMods { SizeMul = 1.7f }, EventEffect.None, 0);
            Ev(l, "МУРАВЬИ", "Все сжались в 0.6 раза, но быстрее", 9000, 8, 0x9CFFB0, new EventMods { SizeMul = 0.6f, SpeedMul = 1.15f }, EventEffect.None, 0);
            Ev(l, "СЛОНИКИ", "Все выросли в 2 раза, скорость −20%", 8000, 6, 0xCBA0FF, new EventMods { SizeMul = 2f, SpeedMul = 0.8f }, EventEffect.None, 0);
            Ev(l, "МОШКИ", "Все сжались в 0.45 раза", 8000, 6, 0x9CFFB0, new EventMods { SizeMul = 0.45f, SpeedMul = 1.2f }, EventEffect.None, 0);
            Ev(l, "БОГАТЫРИ", "Размер ×1.5, урон +20%", 9000, 7, 0xCBA0FF, new EventMods { SizeMul = 1.5f, DmgMul = 1.2f }, EventEffect.None, 0);
            Ev(l, "ДЕТСКИЙ САД", "Размер ×0.8", 9000, 7, 0xE8C0FF, new EventMods { SizeMul = 0.8f }, EventEffect.None, 0);
            Ev(l, "СКОРОСТРЕЛЬНАЯ ЛИХОРАДКА", "Перезарядка −65%, разброс ×2", 8000, 9, 0xFF9E5A, new EventMods { CdMul = 0.35f, SpreadMul = 2f }, EventEffect.None, 0);
            Ev(l, "ПУЛЕМЁТ", "Перезарядка −40%", 9000, 9, 0xFF9E5A, new EventMods { CdMul = 0.6f }, EventEffect.None, 0);
            Ev(l, "ТЯЖЁЛЫЙ ЗАВОД", "Перезарядка ×2", 8000, 6, 0x8FA6C4, new EventMods { CdMul = 2f }, EventEffect.None, 0);
            Ev(l, "АККУРАТИСТЫ", "Разброс ×0.2", 9000, 8, 0x9BE7FF, new EventMods { SpreadMul = 0.2f }, EventEffect.None, 0);
            Ev(l, "СЛЕПЫЕ СНАЙПЕРЫ", "Разброс ×2.5", 8000, 7, 0x8FA6C4, new EventMods { SpreadMul = 2.5f }, EventEffect.None, 0);
            Ev(l, "ЗАПОР", "Перезарядка ×1.6, разброс ×1.5", 8000, 6, 0x8FA6C4, new EventMods { CdMul = 1.6f, SpreadMul = 1.5f }, EventEffect.None, 0);
            Ev(l, "ОЧЕРЕДЬ БЕЗ ОЧЕРЕДИ", "Перезарядка ×0.5, разброс ×1.4", 9000, 8, 0xFF9E5A, new EventMods { CdMul = 0.5f, SpreadMul = 1.4f }, EventEffect.None, 0);
            Ev(l, "СНАЙПЕРСКИЙ ЗАПОЙ", "Перезарядка ×1.4, разброс ×0.4", 9000, 7, 0x9BE7FF, new EventMods { CdMul = 1.4f, SpreadMul = 0.4f }, EventEffect.None, 0);
            Ev(l, "ТУМАН ВОЙНЫ", "Видно только вблизи", 10000, 8, 0xA0A8B8, new EventMods { Fog = true }, EventEffect.None, 0);
            Ev(l, "ГУСТОЙ ТУМАН", "Туман + урон ×1.2", 9000, 6, 0xA0A8B8, new EventMods { Fog = true, DmgMul = 1.2f }, EventEffect.None, 0);
            Ev(l, "ЛЁГКАЯ ДЫМКА", "Туман + скорость +10%", 9000, 6, 0xA0A8B8, new EventMods { Fog = true, SpeedMul = 1.1f }, EventEffect.None, 0);
            Ev(l, "МОЛОЧНЫЙ ТУМАН", "Туман + размер ×1.2", 9000, 5, 0xA0A8B8, new EventMods { Fog = true, SizeMul = 1.2f }, EventEffect.None, 0);
            Ev(l, "НОЧЬ", "Туман + разброс ×1.3", 9000, 5, 0xA0A8B8, new EventMods { Fog = true, SpreadMul = 1.3f }, EventEffect.None, 0);
            Ev(l, "СУМЕРКИ", "Туман + перезарядка ×0.8", 9000, 5, 0xA0A8B8, new EventMods { Fog = true, CdMul = 0.8f }, EventEffect.None, 0);
            Ev(l, "ЗЕРКАЛО", "Управление перевёрнуто", 8000, 8, 0x9BE7FF, new EventMods { Invert = true }, EventEffect.None, 0);
            Ev(l, "КРИВОЕ ЗЕРКАЛО", "Перевёрнуто + скорость −10%", 8000, 6, 0x9BE7FF, new EventMods { Invert = true, SpeedMul = 0.9f }, EventEffect.None, 0);
            Ev(l, "ОБРАТНЫЙ ХОД", "Перевёрнуто + урон +30%", 8000, 6, 0x9BE7FF, new EventMods { Invert = true, DmgMul = 1.3f }, EventEffect.None, 0);
            Ev(l, "ЛЕВША", "Перевёрнуто + перезарядка ×0.8", 8000, 5, 0x9BE7FF, new EventMods { Invert = true, CdMul = 0.8f }, EventEffect.None, 0);
            Ev(l, "ВАМПИРИЗМ", "Попадания лечат на 30% урона", 9000, 7, 0xC81E3C, new EventMods { LifestealFrac = 0.3f }, EventEffect.None, 0);
            Ev(l, "КРОВОСОСЫ", "Лечение 50% урона, урон +20%", 8000, 5, 0xC81E3C, new EventMods { LifestealFrac = 0.5f, DmgMul = 1.2f }, EventEffect.None, 0);
            Ev(l, "ПАРАЗИТЫ", "Лечение 20% урона, скорость +20%", 9000, 6, 0xC81E3C, new EventMods { LifestealFrac = 0.2f, SpeedMul = 1.2f }, EventEffect.None, 0);
            Ev(l, "ЖАЖДА", "Лечение 40% урона, перезарядка ×1.2", 9000, 5, 0xC81E3C, new EventMods { LifestealFrac = 0.4f, CdMul = 1.2f }, EventEffect.None, 0);
            Ev(l, "НИКАКОЙ РЕГЕНЕРАЦИИ", "Здоровье больше не восстанавливается само", 10000, 7, 0x8FA6C4, new EventMods { NoRegen = true }, EventEffect.None, 0);
            Ev(l, "ОБЕЗВОЖИВАНИЕ", "Без регена + урон +30%", 9000, 5, 0x8FA6C4, new EventMods { NoRegen = true, DmgMul = 1.3f }, EventEffect.None, 0);
            Ev(l, "БОЛЬНО", "Без регена + скорость +20%", 9000, 5, 0x8FA6C4, new EventMods { NoRegen = true, SpeedMul = 1.2f }, EventEffect.None, 0);
            Ev(l, "ТОЛКАЧИ", "Отбрасывание ×2.5", 9000, 7, 0xC8A2FF, new EventMods { KnockMul = 2.5f }, EventEffect.None, 0);
            Ev(l, "БАМПЕРЫ", "Отбрасывание ×3.5, скорость +20%", 8000, 5, 0xC8A2FF, new EventMods { KnockMul = 3.5f, SpeedMul = 1.2f }, EventEffect.None, 0);
            Ev(l, "ПИНОК СУДЬБЫ", "Отбрасывание ×4, урон −10%", 8000, 5, 0xC8A2FF, new EventMods { KnockMul = 4f, DmgMul = 0.9f }, EventEffect.None, 0);
            Ev(l, "СТВОЛ ЗАКЛИНИЛО", "Оружие не меняется до конца события", 12000, 6, 0xFFB347, new EventMods { WeaponLock = true }, EventEffect.None, 0);
            Ev(l, "ОДНО ОРУЖИЕ НА ВСЕХ", "Оружие не меняется, урон +20%", 10000, 5, 0xFFB347, new EventMods { WeaponLock = true, DmgMul = 1.2f }, EventEffect.None, 0);
            Ev(l, "ДЕРЖИСЬ ЗА СТВОЛ", "Оружие не меняется, скорость +15%", 10000, 5, 0xFFB347, new EventMods { WeaponLock = true, SpeedMul = 1.15f }, EventEffect.None, 0);
            Ev(l, "ЯРОСТЬ", "Скорость +30%, урон +50%", 9000, 8, 0xFF7A2A, new EventMods { SpeedMul = 1.3f, DmgMul = 1.5f }, EventEffect.None, 0);
            Ev(l, "ТИТАНЫ", "Размер ×1.5, урон +40%", 9000, 7, 0xCBA0FF, new EventMods { SizeMul = 1.5f, DmgMul = 1.4f }, EventEffect.None, 0);
            Ev(l, "МОЛНИЕНОСНЫЙ ШТОРМ", "Скорость +60%, перезарядка −30%", 8000, 7, 0xFF8A6B, new EventMods { SpeedMul = 1.6f, CdMul = 0.7f }, EventEffect.None, 0);
            Ev(l, "ХАОС В КВАДРАТЕ", "Скорость +40%, урон +60%, разброс ×1.8", 8000, 6, 0xFF5C7A, new EventMods { SpeedMul = 1.4f, DmgMul = 1.6f, SpreadMul = 1.8f }, EventEffect.None, 0);
            Ev(l, "БЕЗУМИЕ", "Скорость +50%, размер ×1.4, урон +50%", 7000, 5, 0xFF3B5C, new EventMods { SpeedMul = 1.5f, SizeMul = 1.4f, DmgMul = 1.5f }, EventEffect.None, 0);
            Ev(l, "БЕРЕЖЛИВОСТЬ", "Перезарядка ×1.7, урон +60%", 9000, 6, 0xFF9E5A, new EventMods { CdMul = 1.7f, DmgMul = 1.6f }, EventEffect.None, 0);
            Ev(l, "СТЕКЛЯННЫЕ", "Урон ×2.2, размер ×0.85", 7000, 5, 0xFF3B5C, new EventMods { DmgMul = 2.2f, SizeMul = 0.85f }, EventEffect.None, 0);
            Ev(l, "КАМЕННЫЙ ВЕК", "Скорость −20%, урон +80%, перезарядка ×1.3", 8000, 5, 0x8FA6C4, new EventMods { SpeedMul = 0.8f, DmgMul = 1.8f, CdMul = 1.3f }, EventEffect.None, 0);
            Ev(l, "ПРУЖИНА", "Скорость +40%, отбрасывание ×2", 8000, 6, 0x9CFFB0, new EventMods { SpeedMul = 1.4f, KnockMul = 2f }, EventEffect.None, 0);
            Ev(l, "МАЛЕНЬКИЕ И ЗЛЫЕ", "Размер ×0.7, урон +50%, скорость +20%", 9000, 6, 0x9CFFB0, new EventMods { SizeMul = 0.7f, DmgMul = 1.5f, SpeedMul = 1.2f }, EventEffect.None, 0);
            Ev(l, "БОЛЬШИЕ И ДОБРЫЕ", "Размер ×1.5, урон −20%, скорость −10%", 9000, 5, 0xCBA0FF, new EventMods { SizeMul = 1.5f, DmgMul = 0.8f, SpeedMul = 0.9f }, EventEffect.None, 0);
            Ev(l, "ТИХАЯ СМЕРТЬ", "Туман, скорость −10%, урон +40%", 9000, 5, 0xA0A8B8, new EventMods { Fog = true, SpeedMul = 0.9f, DmgMul = 1.4f }, EventEffect.None, 0);
            Ev(l, "ОГНЕННЫЙ АД", "Урон +60%, перезарядка ×0.6, без регена", 7000, 4, 0xFF5C7A, new EventMods { DmgMul = 1.6f, CdMul = 0.6f, NoRegen = true }, EventEffect.None, 0);
            Ev(l, "АРЕНА СТАЛИ", "Скорость +20%, перезарядка ×0.8, разброс ×0.7, урон +20%", 9000, 5, 0x9BE7FF, new EventMods { SpeedMul = 1.2f, CdMul = 0.8f, SpreadMul = 0.7f, DmgMul = 1.2f }, EventEffect.None, 0);
            Ev(l, "ЛЮТАЯ ПЯТНИЦА", "Скорость +30%, урон +30%, размер ×1.1", 8000, 6, 0xFF8A6B, new EventMods { SpeedMul = 1.3f, DmgMul = 1.3f, SizeMul = 1.1f }, EventEffect.None, 0);

            // Метеориты
            Ev(l, "МЕТЕОРИТНЫЙ ДОЖДЬ", "С неба падает боль", 9000, 10, 0xFFB347, new EventMods(), EventEffect.Meteor, 400);
            // Within one effect, entries differ mainly in PeriodMs and DurMs. If one tick fires
            // per period, 220 ms over 7000 ms gives about 31 ticks, against about 22 for the 400
            // ms entry above over 9000 ms.
            Ev(l, "МЕТЕОРИТНЫЙ ШТОРМ", "Метеоры каждые 0.2 сек", 7000, 6, 0xFF8A3C, new EventMods(), EventEffect.Meteor, 220);
            Ev(l, "РЕДКИЕ МЕТЕОРИТЫ", "Метеоры каждые 0.9 сек", 10000, 7, 0xFFC060, new EventMods(), EventEffect.Meteor, 900);
            // Effect entries can still carry modifiers; this one adds SizeMul on top of its meteor
            // effect.
            Ev(l, "АСТЕРОИДЫ", "Метеоры + размер ×1.2", 8000, 5, 0xFFB347, new EventMods { SizeMul = 1.2f }, EventEffect.Meteor, 550);

            // Пицца
            Ev(l, "ПИЦЦА С НЕБА", "Халявная еда валится сверху", 6000, 6, 0xE8C46B, new EventMods(), EventEffect.Pizza, 800);
            Ev(l, "ПИЦЦА-МАНИЯ", "Пицца падает вдвое чаще", 6000, 4, 0xE8C46B, new EventMods(), EventEffect.Pizza, 450);
            Ev(l, "ПЕКАРНЯ", "Пицца и урон +20%", 7000, 4, 0xE8C46B, new EventMods { DmgMul = 1.2f }, EventEffect.Pizza, 600);

            // Рулетка оружия
            Ev(l, "РУЛЕТКА ОРУЖИЯ", "Оружие меняется каждые 1.5 сек", 8000, 9, 0xFFE066, new EventMods(), EventEffect.Roulette, 1500);
            // ByEffect(Roulette) returns the 1500 ms entry above this one, because it scans in
            // catalog order and stops at the first match.
            Ev(l, "ОРУЖЕЙНЫЙ ВИХРЬ", "Оружие меняется каждые 0.9 сек", 7000, 6, 0xFFE066, new EventMods(), EventEffect.Roulette, 900);
            Ev(l, "СЛОТ-МАШИНА", "Оружие меняется каждые 1.3 сек", 8000, 6, 0xFFE066, new EventMods(), EventEffect.Roulette, 1300);
            Ev(l, "ЧЕХАРДА СТВОЛОВ", "Оружие меняется каждые 2 сек", 9000, 6, 0xFFE066, new EventMods(), EventEffect.Roulette, 2000);

            // Телепорты
            Ev(l, "ТЕЛЕПОРТ-ХАОС", "Всех швыряет по арене", 8000, 9, 0x7CFFE8, new EventMods(), EventEffect.Teleport, 2200);
            Ev(l, "ПРЫЖКИ ВО ВРЕМЕНИ", "Телепорты каждые 1.3 сек", 7000, 6, 0x7CFFE8, new EventMods(), EventEffect.Teleport, 1300);
            Ev(l, "ШВЫРЯЛКА", "Телепорты каждые 3 сек", 10000, 6, 0x7CFFE8, new EventMods(), EventEffect.Teleport, 3000);
            // Like the other Teleport entries, this one gets BrAllowed = false in the final pass,
            // so Pick never offers it in BattleRoyale mode.
            Ev(l, "ЧЁРНЫЕ ДЫРЫ ПОВСЮДУ", "Телепорты + гравитация", 8000, 4, 0x7CFFE8, new EventMods(), EventEffect.Teleport, 1700);

            // Судный час
            Ev(l, "СУДНЫЙ ЧАС", "Один игрок получил МОЛОТ БАНА", 20000, 4, 0xFF3B3B, new EventMods(), EventEffect.Hammer, 0);
            // Hammer entries remain allowed in battle royale, but Pick excludes them whenever
            // allowHammer is false, whatever the mode.
            Ev(l, "ВЕРХОВНЫЙ СУД", "Молот бана на 15 сек", 15000, 2, 0xFF3B3B, new EventMods(), EventEffect.Hammer, 0);
            Ev(l, "МОЛОТ ИЗ НЕБЕС", "Молот бана на 12 сек", 12000, 2, 0xFF3B3B, new EventMods(), EventEffect.Hammer, 0);

            // Стены
            Ev(l, "СДВИГ СТЕН", "Стены переезжают на новые места", 12000, 8, 0x8FB4FF, new EventMods(), EventEffect.WallsShift, 0);
            // WallsShift entries, like Teleport and Duel ones, lose BrAllowed in the final pass.
            Ev(l, "ЗЕМЛЕТРЯСЕНИЕ", "Стены трясутся и переезжают", 9000, 6, 0x8FB4FF, new EventMods(), EventEffect.WallsShift, 0);
            Ev(l, "ПЕРЕСТАНОВКА", "Стены меняются местами", 10000, 6, 0x8FB4FF, new EventMods(), EventEffect.WallsShift, 0);

            // Дуэль
            Ev(l, "ДУЭЛЬ", "Двое — в углы, оружие одинаковое", 12000, 7, 0xFF7BD0, new EventMods(), EventEffect.Duel, 0);
            Ev(l, "ПОЕДИНОК ЧЕСТИ", "Дуэль + урон +30%", 10000, 5, 0xFF7BD0, new EventMods { DmgMul = 1.3f }, EventEffect.Duel, 0);
            Ev(l, "ОДНОВРЕМЕННЫЙ ВЫСТРЕЛ", "Дуэль + перезарядка ×0.7", 8000, 4, 0xFF7BD0, new EventMods { CdMul = 0.7f }, EventEffect.Duel, 0);

            // Прочие комбинации с цифрами
            Ev(l, "АРЕНА БЕЗУМИЯ", "Скорость +50%, урон +40%, размер ×1.2, отбрасывание ×2", 8000, 4, 0xFF3B5C, new EventMods { SpeedMul = 1.5f, DmgMul = 1.4f, SizeMul = 1.2f, KnockMul = 2f }, EventEffect.None, 0);
            Ev(l, "ВЕСЁЛЫЙ ХАОС", "Перезарядка ×0.7, разброс ×1.8, отбрасывание ×1.6", 9000, 5, 0xFFB347, new EventMods { CdMul = 0.7f, SpreadMul = 1.8f, KnockMul = 1.6f }, EventEffect.None, 0);
            Ev(l, "СМЕРТЕЛЬНЫЙ ТЕМП", "Урон +70%, перезарядка ×0.6, скорость +20%", 7000, 4, 0xFF5C7A, new EventMods { DmgMul = 1.7f, CdMul = 0.6f, SpeedMul = 1.2f }, EventEffect.None, 0);

            // Управление обзором
            Ev(l, "НАКЛОНЁННАЯ КАМЕРА", "Обзор под углом: весь мир в перспективе", 10000, 3, 0x8FB4FF, new EventMods { ThirdPerson = true }, EventEffect.None, 0);
            // Both camera entries are disabled in the final pass below, so they exist in All but
            // are never picked.
            Ev(l, "ТРЕТЬЕ ЛИЦО", "Камера за спиной, прицел в центре", 10000, 4, 0x5BE7FF, new EventMods { Chase = true }, EventEffect.None, 0);

            // Отключаем перспективные события; телепорты, дуэли и сдвиг стен недоступны в королевской битве
            for (int i = 0; i < l.Count; i++)
            {
                // Disabling happens after all entries are added, so the camera entries keep their
                // position and Id; only IsEligible filters them out.
                if (l[i].Mods.ThirdPerson || l[i].Mods.Chase) l[i].Disabled = true;
                EventEffect effect = l[i].Effect;
                // The mode restriction is stored as data on the entry, and IsEligible reads it
                // only when the mode is BattleRoyale.
                if (effect == EventEffect.Teleport || effect == EventEffect.Duel || effect == EventEffect.WallsShift) l[i].BrAllowed = false;
            }
            // ToArray gives All a fixed length, but the array holds references to the same
            // EventDef objects the list built.
            return l.ToArray();
        }

        /// <summary>
        /// Built once when the Events type is initialized; every lookup and pick below scans this
        /// array.
        /// </summary>
        public static readonly EventDef[] All = Build();

        /// <summary>Событие по номеру.</summary>
        public static EventDef Get(byte id)
        {
            // Because Ev numbers entries by position, the match for id k sits at All[k], and the
            // scan stops there.
            for (int i = 0; i < All.Length; i++) if (All[i].Id == id) return All[i];
            // An id with no entry yields the first catalog entry instead of null, e.g. Get(250)
            // returns All[0].
            return All[0];
        }

        /// <summary>Первое событие с указанным эффектом.</summary>
        public static EventDef ByEffect(EventEffect effect)
        {
            // Scans in catalog order and returns the first match, e.g.
            // ByEffect(EventEffect.Meteor) yields the 400 ms entry rather than the 220 ms one
            // listed after it.
            for (int i = 0; i < All.Length; i++) if (All[i].Effect == effect) return All[i];
            // With no match this falls back to All[0]. Since All[0] has effect None,
            // ByEffect(None) returns that same entry.
            return All[0];
        }

        /// <summary>Событие по имени.</summary>
        public static EventDef ByName(string name)
        {
            // String == compares ordinally, so case and spacing must match the catalog name
            // exactly. A null or unknown name falls back to All[0].
            for (int i = 0; i < All.Length; i++) if (All[i].Name == name) return All[i];
            return All[0];
        }

        /// <summary>Случайное событие по весам с учётом режима.</summary>
        public static EventDef Pick(Rng rng, bool allowHammer, byte avoidId, GameMode mode)
        {
            // The first pass sums the weights of eligible entries. The second pass applies the
            // same IsEligible test with the same arguments, so the drawn number maps onto the same
            // set of entries.
            int total = 0;
            for (int i = 0; i < All.Length; i++)
                if (IsEligible(All[i], allowHammer, avoidId, mode)) total += All[i].Weight;
            // When nothing is eligible, for example because every candidate is disabled, avoided
            // or barred, this returns All[0] directly.
            if (total <= 0) return All[0];
            // If Next(total) yields a value from 0 to total−1, each eligible entry owns a run of
            // values as long as its Weight.
            int pick = rng.Next(total);
            for (int j = 0; j < All.Length; j++)
            {
                if (!IsEligible(All[j], allowHammer, avoidId, mode)) continue;
                // Worked example: eligible weights 9, 8 and 7 give a total of 24. A draw of 12
                // becomes 3 after the first entry, which is not below 0, then −5 after the second,
                // so the second entry is returned.
                pick -= All[j].Weight;
                if (pick < 0) return All[j];
            }
            // Reached only when subtracting every eligible weight never takes pick below 0, that
            // is, when the draw is at least total.
            return All[0];
        }

        /// <summary>Можно ли выбрать событие в текущем режиме.</summary>
        private static bool IsEligible(EventDef d, bool allowHammer, byte avoidId, GameMode mode)
        {
            // Checks run in order, and any single failure excludes the entry.
            if (d.Disabled) return false;
            // allowHammer gates all three Hammer entries, whatever the mode.
            if (!allowHammer && d.Effect == EventEffect.Hammer) return false;
            // avoidId removes exactly one entry: passing an event's Id keeps Pick from returning
            // it, while an Id beyond the catalog excludes nothing.
            if (d.Id == avoidId) return false;
            // Only BattleRoyale consults BrAllowed; in every other mode, Teleport, Duel and
            // WallsShift entries remain eligible.
            if (mode == GameMode.BattleRoyale && !d.BrAllowed) return false;
            return true;
        }
    }
}
