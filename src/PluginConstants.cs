/*
 * Shared identifiers and tuning values: plugin identity strings, item and recipe ids for the
 * tower, the three proliferator item ids that PlanetSpray and SupplyManager accept, sprayer recipe
 * figures, tower capacity, the tint colour, and the text and icon for the UI tab and item.
 */
namespace GlobalProliferatorSupply
{
    public static class PluginConstants
    {
        public const string GUID = "com.seltavia.globalproliferatorsupply";
        public const string NAME = "GlobalProliferatorSupply";
        public const string VERSION = "2.3.0";
        public const string LOG = "[GPS] ";

        public const int ITEM_ID = 9600;
        public const int RECIPE_ID = 9601;
        public const int ORIG_STATION_ID = 2103;

        public const int PROLIF_MK1 = 1141;
        public const int PROLIF_MK2 = 1142;
        public const int PROLIF_MK3 = 1143;

        public const int SPRAYER_ITEM_ID = 1144;
        public const int SPRAYERS_PER_RECIPE = 100;
        public const int RECIPE_TIME = 600;

        public const int TOWER_MAX_ITEM_COUNT = 30000;

        public const float TINT_R = 0.2f;
        public const float TINT_G = 0.4f;
        public const float TINT_B = 1f;

        public const string TAB_ID = "gps:GlobalSupplyTab";
        public const string TAB_NAME = "全球供应";
        public const string TAB_ICON = "Icons/ItemRecipe/logistic-station";
        public const string ITEM_NAME = "全球增产剂供应";
        public const string ITEM_DESC = "全球供应塔：仅可仓储与需求增产剂。塔内有增产剂库存时，本星球所有建筑的生产原料自动带上增产效果，无需喷涂机与传送带。";
    }
}
