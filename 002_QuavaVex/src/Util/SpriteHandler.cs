/*
 * Turns icon ids into WPF sprite images, pack URIs and display text. GetActualSpriteIndex first
 * passes an id through ConvertPre971legacyIconId, which folds ids of 10000000 and above into small
 * indices. It then replaces a set of indices between 134 and 215 with other indices. GetSpriteUrl
 * builds a pack URI from the mapped index and the cobrand read from UpdateHandler, and GetSprite
 * loads that URI into a BitmapImage, returning null on failure. GetSpriteDescription names an
 * index exactly as given, without mapping it. Callers use only static members, and the logger is
 * the only shared state.
 */
using System;
using System.Windows.Media.Imaging;
using NLog;

namespace QuavaVex.Util
{
    public class SpriteHandler
    {
        /// <summary>
        /// Used only by GetSprite, to log a warning with the caller's index when a sprite cannot be
        /// built.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger(nameof(SpriteHandler));

        /// <summary>
        /// Holds 217, which is the highest case in GetSpriteDescription and lies above 215, the
        /// largest key that GetActualSpriteIndex remaps. Because it is static readonly rather than
        /// const, its value is read at run time instead of being copied into the assemblies that
        /// use it.
        /// </summary>
        public static readonly int TOTOAL_SPRITES = 217;

        /// <summary>
        /// The private constructor stops other classes from creating instances, so every member is
        /// reached through the type.
        /// </summary>
        private SpriteHandler() { }

        /// <summary>
        /// Maps an icon id to the index of the sprite file to draw, in two stages run in order.
        /// First, ids of 10000000 and above are translated by ConvertPre971legacyIconId. Then the
        /// if chain replaces some indices from 134 to 215 with another index. Anything neither
        /// stage touches is returned as given, including 0 and negative values, so the result is
        /// not clamped to 1 through TOTOAL_SPRITES.
        /// </summary>
        public static int GetActualSpriteIndex(int index)
        {
            // trueIndex carries the answer. The chain below tests the original index and
            // overwrites trueIndex only when a key matches.
            int trueIndex = index;

            //Translate pre-971 IconId values
            trueIndex = ConvertPre971legacyIconId(trueIndex);

            // Each key appears in only one branch, so the first match is the only match and the
            // order of the branches does not change the result. For example, 134 gives 70, while
            // 137, 146 to 153 and 160 match no branch and are returned unchanged.
            if (index == 134)
            {
                trueIndex = 70;
            }
            else if (index == 135 || index == 142)
            {
                trueIndex = 94;
            }
            else if (index == 136 || index == 145 || index == 194)
            {
                // 145 becomes 95. GetSpriteDescription gives "Teen Health" for 145 but "Health"
                // for 95, so the text shown depends on whether a caller passes the raw or the
                // mapped index.
                trueIndex = 95;
            }
            else if (index == 138)
            {
                trueIndex = 74;
            }
            else if (index == 139 || index == 173)
            {
                trueIndex = 87;
            }
            else if (index == 140 || index == 163 || index == 164)
            {
                trueIndex = 78;
            }
            else if (index == 141 || index == 143 || index == 193)
            {
                trueIndex = 82;
            }
            else if (index == 144 || index == 154 || index == 195 || index == 196)
            {
                trueIndex = 93;
            }
            else if (index == 155)
            {
                // The target 150 is not itself a key of this chain, so mapping 155 twice still
                // gives 150. The same holds for the targets 198, 201 and 210 further down.
                trueIndex = 150;
            }
            else if (index == 156 || index == 157)
            {
                trueIndex = 73;
            }
            else if (index == 158 || index == 159)
            {
                trueIndex = 71;
            }
            else if (index == 161 || index == 162)
            {
                trueIndex = 76;
            }
            else if (index == 165)
            {
                trueIndex = 79;
            }
            else if (index == 166 || index == 167)
            {
                trueIndex = 80;
            }
            else if (index == 168)
            {
                trueIndex = 81;
            }
            else if (index == 169)
            {
                trueIndex = 84;
            }
            else if (index == 170 || index == 171)
            {
                trueIndex = 85;
            }
            else if (index == 172)
            {
                trueIndex = 86;
            }
            else if (index == 174)
            {
                trueIndex = 89;
            }
            else if (index == 175 || index == 215)
            {
                trueIndex = 91;
            }
            else if (index == 176)
            {
                trueIndex = 92;
            }
            else if (index == 177)
            {
                trueIndex = 97;
            }
            else if (index == 178)
            {
                trueIndex = 102;
            }
            else if (index == 179)
            {
                trueIndex = 105;
            }
            else if (index == 180)
            {
                trueIndex = 106;
            }
            else if (index == 181)
            {
                trueIndex = 107;
            }
            else if (index == 182)
            {
                trueIndex = 112;
            }
            else if (index == 183 || index == 184)
            {
                trueIndex = 116;
            }
            else if (index == 185)
            {
                trueIndex = 117;
            }
            else if (index == 186 || index == 187)
            {
                trueIndex = 118;
            }
            else if (index == 188)
            {
                trueIndex = 120;
            }
            else if (index == 189)
            {
                trueIndex = 121;
            }
            else if (index == 190 || index == 191)
            {
                trueIndex = 125;
            }
            else if (index == 192)
            {
                trueIndex = 127;
            }
            else if (index == 199 || index == 200)
            {
                // 199 and 200 fold onto 198, which has no branch of its own and is returned
                // unchanged when passed directly.
                trueIndex = 198;
            }
            else if (index == 202 || index == 203 || index == 204)
            {
                trueIndex = 201;
            }
            else if (index == 211 || index == 213)
            {
                // 211 and 213 fold onto 210, while 212 and 214 have no branch and pass through
                // unchanged.
                trueIndex = 210;
            }

            // For an id of 10000000 or more, none of the keys from 134 to 215 can match, so the
            // converted value comes back directly; for example, 17500349 converts to 66 and 66 is
            // returned. No result of this method is itself a key, so calling the method again on
            // its own output returns the same index.
            return trueIndex;
        }


        // Convert pre-971 legacy iconIds to 971 and above iconIds
        public static int ConvertPre971legacyIconId(int legacyIconId)
        {
            // Ids below 10000000, including zero and negatives, come back untouched, so
            // GetActualSpriteIndex can pass every id through this method. 9999999 returns 9999999,
            // while 10000000 takes the lookup path below.
            if (legacyIconId < 10000000)
            {
                return legacyIconId;
            }

            // 52 is the fallback for an id of 10000000 or more that matches no branch. For
            // example, 10000000 itself returns 52, and so does 16873740, which falls in the gap
            // between 16873739 and 16873741.
            int newLegacyIconId = 52;
            // Every key below is listed once, so the branches could be reordered without changing
            // any result. The mapping is many to one: several ids share a result.
            if (legacyIconId == 17500349)
            {
                newLegacyIconId = 66;
            }
            else if (legacyIconId == 17500350)
            {
                newLegacyIconId = 43;
            }
            else if (legacyIconId == 17500351)
            {
                newLegacyIconId = 74;
            }
            else if (legacyIconId == 17500352)
            {
                newLegacyIconId = 54;
            }
            else if (legacyIconId == 17500353)
            {
                newLegacyIconId = 100;
            }
            else if (legacyIconId == 17500354)
            {
                newLegacyIconId = 16;
            }
            else if (legacyIconId == 17500376)
            {
                newLegacyIconId = 63;
            }
            else if (legacyIconId == 17502773)
            {
                newLegacyIconId = 57;
            }
            else if (legacyIconId == 16873726)
            {
                newLegacyIconId = 46;
            }
            else if (legacyIconId == 16873727)
            {
                newLegacyIconId = 55;
            }
            else if (legacyIconId == 16873728)
            {
                newLegacyIconId = 60;
            }
            else if (legacyIconId == 16873729)
            {
                newLegacyIconId = 11;
            }
            else if (legacyIconId == 16873730)
            {
                newLegacyIconId = 18;
            }
            else if (legacyIconId == 16873731)
            {
                newLegacyIconId = 58;
            }
            else if (legacyIconId == 16873732)
            {
                newLegacyIconId = 56;
            }
            else if (legacyIconId == 16873733)
            {
                newLegacyIconId = 53;
            }
            else if (legacyIconId == 16873734)
            {
                newLegacyIconId = 64;
            }
            else if (legacyIconId == 16873735)
            {
                newLegacyIconId = 62;
            }
            else if (legacyIconId == 16873736)
            {
                newLegacyIconId = 61;
            }
            else if (legacyIconId == 16873737)
            {
                newLegacyIconId = 59;
            }
            else if (legacyIconId == 16873738)
            {
                newLegacyIconId = 12;
            }
            else if (legacyIconId == 16873739)
            {
                newLegacyIconId = 79;
            }
            else if (legacyIconId == 16873741)
            {
                newLegacyIconId = 48;
            }
            else if (legacyIconId == 16873742)
            {
                // 16873742 is listed with 52, the same value an unlisted id receives from the
                // fallback.
                newLegacyIconId = 52;
            }
            else if (legacyIconId == 16882260)
            {
                newLegacyIconId = 78;
            }
            else if (legacyIconId == 16882261)
            {
                newLegacyIconId = 89;
            }
            else if (legacyIconId == 17499239)
            {
                newLegacyIconId = 77;
            }
            else if (legacyIconId == 17142251)
            {
                newLegacyIconId = 82;
            }
            else if (legacyIconId == 17142252)
            {
                newLegacyIconId = 51;
            }
            else if (legacyIconId == 17142253)
            {
                newLegacyIconId = 45;
            }
            else if (legacyIconId == 17142254)
            {
                newLegacyIconId = 49;
            }
            else if (legacyIconId == 17142255)
            {
                newLegacyIconId = 50;
            }
            else if (legacyIconId == 17142256)
            {
                newLegacyIconId = 44;
            }
            else if (legacyIconId == 17499238)
            {
                newLegacyIconId = 47;
            }
            else if (legacyIconId == 17142258)
            {
                newLegacyIconId = 116;
            }
            else if (legacyIconId == 17142259)
            {
                newLegacyIconId = 41;
            }
            else if (legacyIconId == 17142260)
            {
                newLegacyIconId = 39;
            }
            else if (legacyIconId == 17499237)
            {
                newLegacyIconId = 22;
            }
            else if (legacyIconId == 17142262)
            {
                newLegacyIconId = 40;
            }
            else if (legacyIconId == 17499240)
            {
                newLegacyIconId = 38;
            }
            else if (legacyIconId == 17142264)
            {
                newLegacyIconId = 65;
            }
            else if (legacyIconId == 17142265)
            {
                newLegacyIconId = 37;
            }
            else if (legacyIconId == 17142266)
            {
                newLegacyIconId = 42;
            }
            else if (legacyIconId == 17142267)
            {
                newLegacyIconId = 36;
            }
            else if (legacyIconId == 17142268)
            {
                newLegacyIconId = 30;
            }
            else if (legacyIconId == 17142269)
            {
                newLegacyIconId = 17;
            }
            else if (legacyIconId == 17142270)
            {
                newLegacyIconId = 24;
            }
            else if (legacyIconId == 17142271)
            {
                newLegacyIconId = 29;
            }
            else if (legacyIconId == 17142272)
            {
                newLegacyIconId = 31;
            }
            else if (legacyIconId == 17142273)
            {
                newLegacyIconId = 27;
            }
            else if (legacyIconId == 17142274)
            {
                newLegacyIconId = 28;
            }
            else if (legacyIconId == 17142275)
            {
                newLegacyIconId = 35;
            }
            else if (legacyIconId == 17142276)
            {
                newLegacyIconId = 25;
            }
            else if (legacyIconId == 17142277)
            {
                newLegacyIconId = 34;
            }
            else if (legacyIconId == 17142278)
            {
                newLegacyIconId = 33;
            }
            else if (legacyIconId == 17142279)
            {
                newLegacyIconId = 32;
            }
            else if (legacyIconId == 17152917)
            {
                newLegacyIconId = 103;
            }
            else if (legacyIconId == 17152918)
            {
                newLegacyIconId = 93;
            }
            else if (legacyIconId == 17303646)
            {
                newLegacyIconId = 106;
            }
            else if (legacyIconId == 17469877)
            {
                newLegacyIconId = 21;
            }
            else if (legacyIconId == 17470440)
            {
                newLegacyIconId = 120;
            }
            else if (legacyIconId == 17470442)
            {
                newLegacyIconId = 26;
            }
            else if (legacyIconId == 17470448)
            {
                newLegacyIconId = 23;
            }
            else if (legacyIconId == 17498669)
            {
                // 17498669 shares 42 with 17142266 above, so a converted index cannot be traced
                // back to a single legacy id.
                newLegacyIconId = 42;
            }
            else if (legacyIconId == 17498670)
            {
                newLegacyIconId = 19;
            }
            else if (legacyIconId == 17649825)
            {
                // 17649825 gives 24, as 17142270 does.
                newLegacyIconId = 24;
            }
            else if (legacyIconId == 17662095)
            {
                newLegacyIconId = 20;
            }
            else if (legacyIconId == 17665600)
            {
                newLegacyIconId = 115;
            }
            else if (legacyIconId == 17690838)
            {
                newLegacyIconId = 118;
            }
            else if (legacyIconId == 17692710)
            {
                newLegacyIconId = 15;
            }
            else if (legacyIconId == 17768201)
            {
                newLegacyIconId = 70;
            }
            else if (legacyIconId == 17768203)
            {
                newLegacyIconId = 105;
            }
            else if (legacyIconId == 17709504)
            {
                newLegacyIconId = 13;
            }
            else if (legacyIconId == 17768200)
            {
                newLegacyIconId = 108;
            }
            else if (legacyIconId == 17768202)
            {
                newLegacyIconId = 14;
            }
            // For an id of 10000000 or more, every value returned lies between 11 and 120, below
            // 134, the smallest key of GetActualSpriteIndex.
            return newLegacyIconId;
        }

        /// <summary>
        /// Builds the pack URI of a sprite image in the assembly's ImageResources folder. The index
        /// goes through GetActualSpriteIndex first, and a non-blank cobrand adds one folder level.
        /// With an empty cobrand, 134 maps to 70 and gives a path ending
        /// ImageResources/LegacySprites/sprite_070.png. With cobrand abc, the same index gives
        /// ImageResources/abc/LegacySprites/sprite_070.png.
        /// </summary>
        public static string GetSpriteUrl(int index)
        {
            int spriteIndex = GetActualSpriteIndex(index);

            // Read on every call, so a change to UpdateHandler.Cobrand affects the next URL built.
            string cobrand = UpdateHandler.Cobrand;

            string imageUrl = "pack://application:,,,/QuavaVex;component/ImageResources/";
            // IsNullOrWhiteSpace treats null, empty and blank values alike, so none of them adds a
            // folder segment or a stray slash.
            if (!string.IsNullOrWhiteSpace(cobrand))
            {
                imageUrl += cobrand + "/";
            }
            // The d3 format pads to at least three digits: 7 gives 007, 70 gives 070, 150 stays
            // 150 and 1000 gives 1000. A negative index keeps its sign, so -5 gives -005.
            imageUrl += "LegacySprites/" + "sprite_" + spriteIndex.ToString("d3") + ".png";
            return imageUrl;
        }

        /// <summary>
        /// Loads the sprite for an icon id as a BitmapImage. It returns null when building the URI
        /// or the image throws, so callers have to handle a null result.
        /// </summary>
        public static BitmapImage GetSprite(int index)
        {
            // GetSpriteUrl maps its argument again. GetActualSpriteIndex returns the same index
            // for its own output, so the double pass picks the same file as a single pass.
            int spriteIndex = GetActualSpriteIndex(index);

            BitmapImage sprite;
            // The catch covers both the Uri constructor and the BitmapImage constructor, so any
            // exception either one raises is logged instead of reaching the caller.
            try
            {
                var imgFileUri = new Uri(GetSpriteUrl(spriteIndex));
                sprite = new BitmapImage(imgFileUri);
            }
            catch (Exception e)
            {
                sprite = null;
                // The log records the index as passed in, not the mapped spriteIndex. A failure
                // for 134 is logged as 134 even though the file tried was sprite_070.png.
                _logger.Warn(e, "Unable to load Sprite index: {0}", index);
            }

            return sprite;
        }

        /// <summary>
        /// Returns display text for an index exactly as given, without calling
        /// GetActualSpriteIndex, so a raw key and its mapped index can have different text. Cases 1
        /// through 217 each return a fixed string, and several indices share the same string.
        /// </summary>
        public static string GetSpriteDescription(int spriteIndex)
        {
            // description stays empty through the switch, because every case returns at once. It
            // feeds only the fallback below.
            string description = string.Empty;
            switch (spriteIndex)
            {
                case 1:
                    return "Back";
                case 2:
                    return "Forward";
                case 3:
                    return "Cancel";
                case 4:
                    return "Refresh";
                case 5:
                    return "Home";
                case 6:
                    return "Favorites";
                case 7:
                    return "Edit Carousel";
                case 8:
                    return "Right";
                case 9:
                    return "Left";
                case 10:
                    return "Throbber";
                case 11:
                    return "Chat";
                case 12:
                    return "Moneybag";
                case 13:
                    return "Left Right Arrow";
                case 14:
                    return "Lollipop";
                case 15:
                    return "Scoreboard";
                case 16:
                    return "Movie Ticket";
                case 17:
                    return "Jester Hat";
                case 18:
                    return "Car";
                case 19:
                    return "Submarine";
                case 20:
                    return "Chair";
                case 21:
                    return "Wizard Hat";
                case 22:
                    return "Dice";
                case 23:
                    return "Van";
                case 24:
                    return "Thermometer";
                case 25:
                    return "Soccer Ball";
                case 26:
                    return "Toast";
                case 27:
                    return "Snail";
                case 28:
                    return "UFO";
                case 29:
                    return "Fried Egg";
                case 30:
                    return "Radio";
                case 31:
                    return "Bomb";
                case 32:
                    return "Camera";
                case 33:
                    return "Skull";
                case 34:
                    return "Piano Keys";
                case 35:
                    return "Crown";
                case 36:
                    return "Hammer";
                case 37:
                    return "Prop Beanie";
                case 38:
                    return "Red Shoe";
                case 39:
                    return "Cat";
                case 40:
                    return "Pig";
                case 41:
                    return "Bear";
                case 42:
                    return "Cheeseburger";
                case 43:
                    return "House";
                case 44:
                    return "Ice Cream Cone";
                case 45:
                    return "Blue Chef Hat";
                case 46:
                    return "Piggy Bank";
                case 47:
                    return "Football";
                case 48:
                    return "Star";
                case 49:
                    return "Penguin";
                case 50:
                    return "Lightbulb";
                case 51:
                    return "Peace";
                case 52:
                    return "Thumbtack";
                case 53:
                    return "Orange Flag";
                case 54:
                    return "Open Sign";
                case 55:
                    return "Apple";
                case 56:
                    return "Exclamation Point";
                case 57:
                    return "Calculator";
                case 58:
                    return "Floppy Disk";
                case 59:
                    return "Baseball Hat";
                case 60:
                    return "Book";
                case 61:
                    return "Guitar";
                case 62:
                    return "Eyeglasses";
                case 63:
                    return "Computer";
                case 64:
                    return "Flower";
                case 65:
                    return "Clock";
                case 66:
                    return "Heart Card";
                case 67:
                    return "Empty Mail";
                case 68:
                    return "Full Mail";
                case 69:
                    return "Compose Mail";
                case 70:
                    return "Buddy List";
                case 71:
                    return "Lifestream";
                case 72:
                    return "News";
                case 73:
                    return "Settings";
                case 74:
                    return "Music";
                case 75:
                    return "Finance";
                case 76:
                    return "Games";
                case 77:
                    return "Kids Games";
                case 78:
                    return "Weather";
                case 79:
                    return "Travel";
                case 80:
                    return "MapQuest";
                case 81:
                    return "Engadget";
                case 82:
                    return "Sports";
                case 83:
                    return "Add Icon";
                case 84:
                    return "Shopping";
                case 85:
                    return "LANRAVEX Radio";
                case 86:
                    return "Cambio";
                case 87:
                    return "Dictionary";
                case 88:
                    return "Green Team";
                case 89:
                    return "SMC Kids";
                case 90:
                    return "Homework";
                case 91:
                    return "TV";
                case 92:
                    return "TeenInk";
                case 93:
                    return "Help";
                case 94:
                    return "Search";
                case 95:
                    return "Health";
                case 96:
                    return "KOL Jr";
                case 97:
                    return "Nat Geo";
                case 98:
                    return "KOL";
                case 99:
                    return "Kids Blog";
                case 100:
                    return "Cartoons";
                case 101:
                    return "Research";
                case 102:
                    return "Sync";
                case 103:
                    return "Calendar";
                case 104:
                    return "Timer";
                case 105:
                    return "Contacts";
                case 106:
                    return "Print";
                case 107:
                    return "Keyword";
                case 108:
                    return "Expression";
                case 109:
                    return "about.me";
                case 110:
                    return "LANRAVEX On";
                case 111:
                    return "Girl Sense";
                case 112:
                    return "TechCrunch";
                case 113:
                    return "School";
                case 114:
                    return "Newsletter";
                case 115:
                    return "PC Checkup";
                case 116:
                    return "Mobile";
                case 117:
                    return "Pets";
                case 118:
                    return "Directory";
                case 119:
                    return "Defense";
                case 120:
                    return "Jobs";
                case 121:
                    return "Patch";
                case 122:
                    return "StyleList";
                case 123:
                    return "Lifestore";
                case 124:
                    return "MyBenefits";
                case 125:
                    return "Moviefone";
                case 126:
                    return "Safety";
                case 127:
                    return "LANRAVEX Autos";
                case 128:
                    return "Carousel Background";
                case 129:
                    return "Carousel Right Corner";
                case 130:
                    return "Carousel Left Corner";
                case 131:
                    return "Fav Place Heart";
                case 132:
                    return "Carousel Arrow Right";
                case 133:
                    return "Carousel Arrow Left";
                case 134:
                    return "IM";
                case 135:
                    return "Kids Search";
                case 136:
                    return "Kids Health";
                case 137:
                    return "TV";
                case 138:
                    return "Music";
                case 139:
                    return "Dictionary";
                case 140:
                    return "Weather";
                case 141:
                    return "Sports";
                case 142:
                    return "Search";
                case 143:
                    return "Sports";
                case 144:
                    return "Help";
                case 145:
                    return "Teen Health";
                case 146:
                    return "PBS Kids";
                case 147:
                    return "ABCmouse";
                case 148:
                    return "Crayola";
                case 149:
                    return "Cartoons";
                case 150:
                    return "Science";
                case 151:
                    return "Disney";
                case 152:
                    return "FunBrain";
                case 153:
                    return "Nick";
                case 154:
                    return "LANRAVEX Help";
                case 155:
                    return "Science";
                case 156:
                    return "Settings";
                case 157:
                    return "Settings";
                case 158:
                    return "Lifestream";
                case 159:
                    return "Lifestream";
                case 160:
                    return "Finance";
                case 161:
                    return "Games";
                case 162:
                    return "Games";
                case 163:
                    return "Weather";
                case 164:
                    return "Weather";
                case 165:
                    return "Travel";
                case 166:
                    return "MapQuest";
                case 167:
                    return "MapQuest";
                case 168:
                    return "Engadget";
                case 169:
                    return "Shopping";
                case 170:
                    return "LANRAVEX Radio";
                case 171:
                    return "LANRAVEX Radio";
                case 172:
                    return "Cambio";
                case 173:
                    return "Dictionary";
                case 174:
                    return "SMC Kids";
                case 175:
                    return "TV";
                case 176:
                    return "TeenInk";
                case 177:
                    return "Nat Geo";
                case 178:
                    return "Sync";
                case 179:
                    return "Address Book";
                case 180:
                    return "Print";
                case 181:
                    return "Keyword";
                case 182:
                    return "TechCrunch";
                case 183:
                    return "Mobile";
                case 184:
                    return "Mobile";
                case 185:
                    return "Pets";
                case 186:
                    return "Directory";
                case 187:
                    return "Directory";
                case 188:
                    return "Jobs";
                case 189:
                    return "Patch";
                case 190:
                    return "Moviefone";
                case 191:
                    return "Moviefone";
                case 192:
                    return "LANRAVEX Autos";
                case 193:
                    return "Sports";
                case 194:
                    return "Teen Health";
                case 195:
                    return "LANRAVEX Help";
                case 196:
                    return "LANRAVEX Help";
                case 197:
                    return "LANRAVEXHelpMe";
                case 198:
                    return "Features";
                case 199:
                    return "Features";
                case 200:
                    return "Features";
                case 201:
                    return "Games";
                case 202:
                    return "Games";
                case 203:
                    return "Games";
                case 204:
                    return "Games";
                case 205:
                    return "LANRAVEXHelpMe";
                case 206:
                    return "Games";
                case 207:
                    return "Tech Help";
                case 208:
                    return "Explore";
                case 209:
                    return "DO NOT USE";
                case 210:
                    return "PC Checkup";
                case 211:
                    return "PC Speed";
                case 212:
                    return "Free Scan";
                case 213:
                    return "PC Checkup";
                case 214:
                    return "ID Protect";
                case 215:
                    return "TV";
                case 216:
                    return "Products";
                case 217:
                    return "Secure PC";
                // Any index outside 1 to 217 falls through to here, including 0, negatives and
                // legacy ids of 10000000 or more.
                default:
                    break;
            }

            // The fallback returns the index as decimal text. So 0 returns "0", and 17500349
            // returns "17500349" rather than the text for its converted index 66.
            if (string.IsNullOrEmpty(description))
            {
                description = spriteIndex.ToString();
            }

            return description;
        }
    }
}
