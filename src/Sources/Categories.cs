/*
 * Holds a fixed two-level taxonomy of categories and subcategories and maps text and paths onto
 * it. Each Sub carries an online search query, an optional slug, a typical height and keywords,
 * and the static constructor builds All and then sets a few subcategory slugs. Classify normalizes
 * text and matches keywords in RuleOrder, trying phrase keywords first and falling back to (Other,
 * Misc). OnlineFilter turns a path into an include flag, slug and query, and TypicalHeight looks
 * up a height. In a keyword, a space makes a phrase, a trailing '$' demands a whole word, and
 * anything else matches a word prefix.
 */
namespace AssetLibrary.Sources;

public static class Categories
{
    public const string Other = "Other";
    public const string People = "People";
    public const string Figurines = "Figurines";

    public static readonly List<Category> All;

    /// <summary>
    /// Classify tries categories in this order, not in the order of All. Earlier ones win on
    /// overlapping keywords, such as "lamp" before "Furniture" or "kitchen" before "Other"'s
    /// "office"; only a phrase keyword beats them.
    /// </summary>
    private static readonly string[] RuleOrder =
    [
        "Lighting", "Electronics", "Kitchen & Bath", "Food", "Furniture", "Vegetation", "Rocks & Nature",
        "Vehicles", "Decoration", "Architecture", "Street & Urban", "Tools & Industrial", "Animals", People, Other,
    ];

    /// <summary>
    /// Copies the subs into a new list, so each Category owns its own Subs.
    /// </summary>
    private static Category Cat(string name, string? slug, string? query, params Sub[] subs)
        => new() { Name = name, Slug = slug, Query = query, Subs = [.. subs] };

    /// <summary>
    /// Online follows the query, so a Sub with a null query such as Misc is never offered online.
    /// Figurines is built directly instead, offline and without keywords, so Classify never picks
    /// it.
    /// </summary>
    private static Sub S(string name, string? query, double height, params string[] keywords)
        => new() { Name = name, Query = query, Height = height, Keywords = keywords, Online = query != null };

    static Categories()
    {
        // The order here is the order of root and subfolder tiles in AllSources.FoldersAsync,
        // while Classify ignores it and uses RuleOrder. A height of 0 means no typical height.
        // Several categories share one slug, such as "furniture-home".
        All =
        [
            Cat(People, "people", "person",
                new() { Name = Figurines, Online = false, Height = 1.75 },
                S("Sitting", "sitting person", 1.3, "sitting", "seated", "sit$"),
                S("Children", "child", 1.2, "child", "children", "kid", "kids", "baby", "toddler"),
                S("Packs & Crowds", "people pack", 1.75, "people pack", "crowd", "group$"),
                S("Characters", "person", 1.75, "people", "person$", "persons$", "human", "character",
                  "man$", "men$", "woman", "women", "pedestrian")),
            Cat("Vehicles", "cars-vehicles", "vehicle",
                S("Cars", "car", 1.5, "car$", "cars$", "sedan", "suv$", "hatchback", "jeep", "taxi", "automobile"),
                S("Trucks & Buses", "truck", 3.0, "truck", "van$", "bus$", "tractor", "forklift", "lorry", "pickup"),
                S("Bikes & Motorcycles", "bicycle", 1.1, "bike", "bicycle", "motorcycle", "scooter"),
                S("Boats", "boat", 0, "boat", "ship", "watercraft", "yacht", "canoe", "kayak", "buoy"),
                S("Aircraft", "airplane", 0, "plane$", "airplane", "aircraft", "helicopter", "drone$"),
                S("Other Vehicles", "vehicle", 0, "vehicle", "transport", "train", "tram$", "wheel$", "wheels$",
                  "tyre", "tire", "rim$", "rims$")),
            Cat("Vegetation", "nature-plants", "plant",
                S("Trees", "tree", 8.0, "tree", "sapling", "conifer", "pine", "palm", "birch", "oak$", "fir$", "spruce", "maple"),
                S("Shrubs & Bushes", "bush", 1.2, "shrub", "bush", "hedge", "boxwood"),
                S("Potted Plants", "potted plant", 0.8, "potted", "houseplant", "pot plant"),
                S("Flowers", "flower", 0.5, "flower", "wildflower", "rose$", "roses$", "tulip", "daisy", "blossom"),
                S("Grass & Ground Cover", "grass", 0.3, "grass", "ground cover", "groundcover", "moss", "clover", "weed"),
                S("Plants", "plant", 0.8, "plant$", "plants$", "succulent", "cact", "fern", "ivy", "foliage", "tropical", "vegetation")),
            Cat("Furniture", "furniture-home", "furniture",
                S("Seating", "chair", 0.85, "chair", "armchair", "stool", "sofa", "couch", "bench", "seat", "ottoman", "footstool"),
                S("Tables", "table", 0.75, "table$", "tables$", "desk"),
                S("Storage", "cabinet", 1.2, "shelf", "shelv", "cabinet", "cupboard", "drawer", "wardrobe", "bookcase",
                  "dresser", "sideboard", "storage furniture", "cart$", "carts$", "trolley"),
                S("Beds", "bed", 0.9, "bed$", "beds$", "mattress", "crib"),
                S("Office", "office furniture", 1.0, "office chair", "office desk", "workstation"),
                S("Outdoor Furniture", "outdoor furniture", 0.9, "outdoor furniture", "garden furniture", "patio", "parasol", "deck chair", "sunbed"),
                S("Other Furniture", "furniture", 0, "furniture")),
            Cat("Kitchen & Bath", "furniture-home", "kitchen",
                S("Bathroom", "bathroom", 0, "bathroom", "toilet", "sink", "bathtub", "bath$", "shower", "basin", "faucet", "tap$", "bidet", "urinal"),
                S("Appliances", "kitchen appliance", 0, "home appliance", "fridge", "refrigerator", "stove", "oven", "microwave", "dishwasher",
                  "washing machine", "kettle", "toaster", "heater", "fan$", "fans$"),
                S("Kitchen", "kitchen", 0, "kitchen", "cookware", "tableware", "utensil", "pan$", "pans$", "dish", "plate$", "plates$",
                  "bowl", "cup$", "cups$", "mug", "cutlery", "jar", "teapot", "tea$", "jug", "pitcher", "cutting board", "goblet")),
            Cat("Lighting", "furniture-home", "lamp",
                S("Lamps & Lights", "lamp", 0, "lamp", "light", "chandelier", "lantern", "sconce", "candle", "flashlight", "bulb", "pendant", "fluorescent")),
            Cat("Decoration", "furniture-home", "decor",
                S("Vases & Pots", "vase", 0.4, "vase", "vessel", "planter", "urn$", "terracotta"),
                S("Art & Sculpture", "sculpture", 0, "art$", "sculpture", "statue", "figur", "frame", "painting", "picture", "bust$", "busts$"),
                S("Textiles & Rugs", "rug", 0, "rug$", "rugs$", "carpet", "curtain", "pillow", "cushion", "blanket", "textile"),
                S("Books", "books", 0, "book", "magazine"),
                S("Accessories", "decoration", 0, "decor", "ornament", "clock", "mirror", "globe", "trinket", "display piece", "room divider")),
            Cat("Street & Urban", "places-travel", "street",
                S("Fences & Gates", "fence", 1.2, "fence", "gate", "railing"),
                S("Signs & Traffic", "traffic sign", 0, "sign$", "signs$", "traffic", "cone$", "bollard", "hydrant", "barrier", "road"),
                S("Street Furniture", "street furniture", 0, "street", "urban", "mailbox", "bus stop", "dumpster", "manhole", "utility pole",
                  "fire escape", "bike rack"),
                S("Playground & Sports", "playground", 0, "playground", "swing$", "slide$", "basketball", "goal$")),
            Cat("Architecture", "architecture", "architecture",
                S("Doors & Windows", "door", 2.1, "door", "window", "shutter"),
                S("Stairs & Railings", "stairs", 0, "stair", "staircase", "steps$", "handrail", "balustrade"),
                S("Buildings", "building", 0, "building", "house", "facade", "tower", "cabin", "barn$", "shed$"),
                S("Structures & Details", "architectural detail", 0, "architect", "structure", "wall$", "roof", "column", "ruin",
                  "bridge", "pillar", "arch$", "pier$", "dock$", "fortification", "fire pit", "fireplace")),
            Cat("Animals", "animals-pets", "animal",
                S("Animals", "animal", 0, "animal", "dog$", "dogs$", "cat$", "cats$", "bird", "horse", "fish", "creature", "cow$", "wildlife", "mammal")),
            Cat("Rocks & Nature", "nature-plants", "rock",
                S("Rocks & Stones", "rock", 0, "rock", "stone", "boulder", "cliff", "pebble", "gravel"),
                S("Wood & Logs", "log", 0, "log$", "logs$", "branch", "root", "stump", "twig", "debris", "bark", "driftwood", "deadwood"),
                S("Other Nature", "nature", 0, "nature")),
            Cat("Electronics", "electronics-gadgets", "electronics",
                S("Electronics", "electronics", 0, "electronic", "tv$", "television", "radio", "computer", "computing", "laptop",
                  "phone", "camera", "speaker", "console", "monitor", "projector", "audio")),
            Cat("Food", "food-drink", "food",
                S("Food & Drinks", "food", 0, "food", "fruit", "vegetable", "produce", "bread", "cake", "pastr", "meat", "cheese",
                  "apple", "banana", "drink", "wine", "pantry")),
            Cat("Tools & Industrial", "science-technology", "tool",
                S("Tools", "tool", 0, "tool", "hammer", "wrench", "spanner", "axe", "hatchet", "saw$", "saws$", "drill", "shovel", "rake", "broom",
                  "screwdriver", "pliers", "workshop", "ladder", "equipment", "watering", "pump", "clamp", "vice", "welding"),
                S("Containers & Crates", "crate", 0, "container", "crate", "box$", "boxes$", "barrel", "drum$", "drums$",
                  "can$", "cans$", "tin$", "tins$", "jerrycan", "tank$", "bucket", "basket", "pallet", "bin$", "bins$", "trash",
                  "sack", "bag$", "bags$", "chest$", "trunk$", "cylinder"),
                S("Industrial", "industrial", 0, "industrial", "infrastructure", "pipe", "duct", "electrical", "utility", "cable",
                  "machine", "aircon", "hvac", "gutter")),
            Cat(Other, null, null,
                S("Sports & Toys", "toy", 0, "sport", "ball$", "balls$", "game", "toy", "musical", "music", "guitar", "piano",
                  "violin", "leisure", "racket", "bat$"),
                S("Apparel & Accessories", "fashion", 0, "apparel", "cloth", "shoe", "boot", "hat$", "headwear", "watch", "glasses",
                  "eyewear", "personal", "luggage", "safety gear", "glove"),
                S("Weapons", "weapon", 0, "weapon", "sword", "gun$", "firearm", "rifle", "pistol", "blade", "knife", "dagger", "shield", "cannon", "grenade", "mace"),
                S("Office & Stationery", "stationery", 0, "office", "stationery", "pen$", "pencil", "paper", "writing", "notebook", "clipboard"),
                S("Misc", null, 0)),
        ];

        // In OnlineFilter, a Sub slug overrides the category slug, and Other has no slug of its
        // own, so these give its online subcategories one. A missing name throws here, during type
        // initialization.
        Find("Furniture")!.Subs.First(s => s.Name == "Office").Slug = "furniture-home";
        SubOf(Other, "Sports & Toys").Slug = "sports-fitness";
        SubOf(Other, "Apparel & Accessories").Slug = "fashion-style";
        SubOf(Other, "Weapons").Slug = "weapons-military";
    }

    /// <summary>
    /// Exact, case-sensitive name match, returning null when no category has that name.
    /// </summary>
    public static Category? Find(string name) => All.FirstOrDefault(c => c.Name == name);

    private static Sub SubOf(string cat, string sub) => Find(cat)!.Subs.First(s => s.Name == sub);

    /// <summary>
    /// Null for a category-only path, an unknown category or an unknown subcategory name.
    /// </summary>
    public static Sub? FindSub(CategoryPath path)
        => path.Sub is null ? null : Find(path.Category!)?.Subs.FirstOrDefault(s => s.Name == path.Sub);

    /// <summary>Buckets asset names/sources into a (category, subcategory) pair.</summary>
    public static (string cat, string sub) Classify(params string?[] texts)
    {
        // Every name in RuleOrder is in All, so no entry here is null.
        var cats = RuleOrder.Select(Find).ToList();
        // Texts are tried in argument order and the first text with any match decides, so a weak
        // match in an earlier text beats a strong one in a later text.
        foreach (string? t in texts)
        {
            // Blank texts are skipped.
            if (string.IsNullOrWhiteSpace(t)) continue;
            // Example: "Office Chair v2" becomes " office chair v2 ". In the phrase pass, no
            // category earlier in RuleOrder has a matching phrase, Furniture's "office chair"
            // matches, and the result is (Furniture, Office).
            string n = Normalize(t);
            // These are the words of the normalized text, used by whole-word and prefix keywords.
            string[] tokens = n.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Phrase keywords are tried before single words, so "office chair" is not taken by
            // Seating's "chair" or "bus stop" by Vehicles' "bus$".
            foreach (bool phrases in new[] { true, false })
                foreach (var c in cats)
                    foreach (var s in c!.Subs)
                        if (s.Keywords.Any(k => k.Contains(' ') == phrases && Matches(k, n, tokens)))
                            return (c.Name, s.Name);
        }
        // Reached when no text matches a keyword, including when every text is blank.
        return (Other, "Misc");
    }

    private static bool Matches(string kw, string text, string[] tokens)
    {
        // The text is padded with spaces, so a phrase must begin at a word start but may run into
        // a longer word: " office chairs " matches "office chair".
        if (kw.Contains(' ')) return text.Contains(" " + kw);
        // Whole-token match: "car$" matches "car" but not "cars" or "cart", so plural forms appear
        // as their own keywords.
        if (kw.EndsWith('$')) return tokens.Contains(kw[..^1]);
        // Prefix match on any token: "lamp" matches "lamps" and "lampshade", and "cact" matches
        // "cactus".
        return tokens.Any(t => t.StartsWith(kw, StringComparison.Ordinal));
    }

    private static string Normalize(string s)
    {
        // The leading space lets a phrase at the very start of the text pass the " " + kw test in
        // Matches. Example: "Desk-Lamp_01" becomes " desk lamp 01 ".
        var sb = new System.Text.StringBuilder(" ");
        foreach (char ch in s.ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
        return sb.Append(' ').ToString();
    }

    /// <summary>(include, category slug, query) for a Poly Pizza search;
    /// returns false when the category or subcategory has no online counterpart.</summary>
    public static (bool Include, string? Slug, string? Query) OnlineFilter(CategoryPath path)
    {
        // The root path includes everything, with no slug or query.
        if (path.IsRoot) return (true, null, null);
        var cat = Find(path.Category!);
        // Unknown category names are excluded.
        if (cat == null) return (false, null, null);
        // A whole category is searched online only if it has a slug or a query; Other has neither,
        // so it is excluded.
        if (path.Sub is null) return (cat.Slug != null || cat.Query != null, cat.Slug, cat.Query);
        var sub = cat.Subs.FirstOrDefault(x => x.Name == path.Sub);
        // A subcategory must exist and be Online, and it uses its own slug if set, else the
        // category's. (Vehicles, Cars) gives (true, "cars-vehicles", "car"), and (Other, Weapons)
        // gives (true, "weapons-military", "weapon"). (Other, Misc) and (People, Figurines) give
        // false.
        return sub is { Online: true }
            ? (true, sub.Slug ?? cat.Slug, sub.Query)
            : (false, null, null);
    }

    /// <summary>
    /// Returns 0 for an unknown path, a category-only path, or a subcategory without a typical
    /// height; (People, Characters) gives 1.75.
    /// </summary>
    public static double TypicalHeight(string category, string sub)
        => FindSub(new CategoryPath(category, sub))?.Height ?? 0;

    /// <summary>
    /// Mutable fields filled in by the static constructor. Subcategory names are distinct within
    /// each category, which SubOf and FindSub rely on by taking the first name match.
    /// </summary>
    public class Sub
    {
        public string Name = null!;
        public string? Query;
        public string? Slug;
        /// <summary>Typical height so the picker can size on import.</summary>
        public double Height;
        public string[] Keywords = [];
        /// <summary>
        /// The default of true applies only to Subs built without S, which must set it explicitly,
        /// as Figurines does.
        /// </summary>
        public bool Online = true;
    }

    public class Category
    {
        public string Name = null!;
        public string? Slug;
        public string? Query;
        /// <summary>
        /// Subcategory order is the order in which Classify tries them and the order of their
        /// folder tiles.
        /// </summary>
        public List<Sub> Subs = [];
    }
}
