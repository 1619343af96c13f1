/*
 * Provides fixed per-user storage paths and a lookup set of widely used passwords as static data
 * shared across the process. Both paths are built once, at type initialization, by inserting the
 * current user name from Environment.UserName into a folder on the S: drive, so every caller sees
 * the same two strings. The password set is filled once from a literal list and then answers
 * membership checks by exact string match in constant time. The fields perform no file access
 * themselves and only supply values to the code that reads them.
 */
using System;
using System.Collections.Generic;

namespace datalib
{
    public static partial class PasswordManagerData
    {
        public static readonly string PasswordManagerFile = $@"S:\{Environment.UserName}\PasswordManager.zip";

        public static readonly string PasswordManagerServiceSnapshotFile = $@"S:\{Environment.UserName}\PasswordManagerSnapshots.zip";

        /// <summary>
        /// The set uses the default string comparer, so lookups are ordinal and case-sensitive.
        /// "PASSWORD", "Password" and "password" are three separate entries, and "PassWord" matches
        /// none of them. The collection initializer calls Add once per literal, and Add returns
        /// false for a repeated value instead of throwing, so repeats such as "dragon", "tigger" or
        /// "ashley" collapse into one entry and Count is smaller than the number of literals
        /// listed. The readonly modifier fixes only the reference: Add or Remove on this set still
        /// changes the shared contents that every reader in the process sees.
        /// </summary>
        public static readonly HashSet<string> CommonPasswords = new HashSet<string>()
        {
            "123456", "password", "12345678", "qwerty", "123456789", "12345", "1234", "111111",
            "1234567", "dragon", "123123", "baseball", "iloveyou", "trustno1", "1234567890",
            "sunshine", "master", "123321", "666666", "photoshop", "1111111", "qazwsx", "ashley",
            "00000000", "michael", "654321", "superman", "letmein", "1qaz2wsx", "mustang", "access",
            "zxcvbnm", "696969", "123qwe", "1q2w3e4r", "shadow", "7777777", "12341234", "fuckyou",
            "121212", "default", "abc123", "monkey", "charlie", "!@#$%^&*", "makita", "1q2w3e",
            "2000", "qwertyuiop", "asdfghjkl", "qwerty123", "654321", "q1w2e3r4", "hello", "soccer",
            "killer", "0000", "666999", "freedom", "whatever", "princess", "696969", "football",
            "superman", "qwe123", "q1w2e3", "1qaz2wsx", "lovely", "batman", "login", "jordan23",
            "1qaz2wsx", "zxcvbnm", "welcome", "andrew", "tigger", "admin", "jordan", "master",
            "jennifer", "jessica", "amanda", "daniel", "maggie", "chocolate", "diamond", "matthew",
            "sunshine", "iloveyou", "rainbow", "sophie", "princess", "112233", "112233221", "777777",
            "ilovemom", "george", "andrea", "harley", "hockey", "ashley", "yankees", "123123123",
            "baseball", "purple", "aaaaaa", "justin", "blink182", "love", "gabriel", "samantha", "martin", "secret",
            "michelle", "nicole", "soccer", "knight", "family", "elizabeth", "summer", "mickey", "computer", "123654",
            "dancer", "michael", "charlie", "pepper", "brian", "hunter", "thomas", "joshua", "spider", "dakota",
            "lovely", "snoopy", "hamster", "chicken", "bitch", "bigdog", "garfield", "hello", "cookie", "angel",
            "iverson", "minnie", "alexander", "maverick", "pokemon", "marina", "tigger", "chelsea", "mickey", "robert",
            "heather", "huskers", "angels", "12012012", "saturn", "888888", "pussy", "ranger", "eclipse", "cricket",
            "camaro", "matthew", "dallas", "computer", "porsche", "123698745", "zaq1zaq1", "gandalf", "qazwsx",
            "yellow", "qwertyuiop", "popcorn", "access", "buster", "letmein", "1234qwer", "1qaz@wsx", "hottie",
            "shadow", "thunder", "cheese", "buster", "mother", "whatever", "changeme", "iloveu", "winner", "brandon",
            "bulldog", "somerich", "1111111", "poop", "carolina", "nirvana", "testing", "banana", "cowboys", "michelle",
            "harley", "diamond", "flower", "helpme", "tigers", "password1", "redsox", "yamaha", "apple", "jason",
            "gateway", "dragon", "thomas", "madison", "ncc1701d", "matrix", "destiny", "mookie", "steelers", "dallascowboys",
            "consumer", "microsoft", "morgan", "mercedes", "q1w2e3r4t5", "scooter", "tigger", "peanut", "whocares", "ashley",
            "superman", "asdf1234", "maddog", "freedom", "qwerty1", "ginger", "hottie", "snickers", "hammer", "dollar",
            "shorty", "money", "aaaaa", "cherry123", "fender", "compaq", "david", "quality", "paradise", "rangers",
            "pookie", "redskins", "juventus", "mexico", "sandra", "guitar", "zaq12wsx", "zxcvbnm", "swimming", "cashmoney",
            "fuckoff", "bluebird", "hockey1", "penguin", "falcon", "PASSWORD", "12qwaszx", "vampire", "callaway", "titanic",
            "star", "morgan", "photoshop1", "a1b2c3", "joker", "magic", "booboo", "orange", "charlie", "toyota",
            "zxcasdqw", "qqqqqq", "jonathan", "112233", "liverpool", "rush2112", "youtube", "pass", "rainbow", "blessed",
            "aa123456", "qazxcvbnm", "blink182", "qwer1234", "nokia", "letmein", "kitty", "ou812", "hammer", "Password",
            "dragon", "starwars", "thunder", "bearcats", "asdf", "bubble", "jasmine", "123abc", "nokia", "12341234",
            "123456a", "apple", "amanda", "1q2w3e4r", "trustno1", "transformers", "BILLYBOB", "tequiero", "taylor", "magnum",
            "helloworld", "barbara", "eagle", "marlboro", "princess1", "chicago", "apollo", "darkness", "qwerty", "slipknot",
            "michael1", "bridget", "zxasqw12", "pokemon", "fishing", "batman", "scooby1", "passw0rd", "shadow1", "147852369",
            "buster", "cassie", "lauren", "spiderman", "lucky1", "princess1", "admin123", "elephant", "bigdog", "loveme",
            "xxxxx", "jennifer", "jessica", "666666", "snowball", "stanley", "rainbow1", "engine", "poohbear", "basketball",
            "summer1", "ninja12", "orange1", "guitar1", "soccer1", "rachel1", "windows", "john", "phoenix", "lincoln",
            "apple1", "india", "chris", "harley1", "blue1", "camaro1", "misty1", "random", "zaq11234", "orange12",
            "bigbird", "shaggy", "stars", "banana1", "golfer", "michelle1", "erica", "battlefield", "spider1", "sexy1",
            "shadow1", "corvette", "december", "mustang1", "1x2x3x4", "october", "qawsedrf", "alex12345", "bigdaddy",
            "whatever1", "angel1", "spider2", "www123", "golf123", "december13", "summer2", "zxcvb", "mustang2", "sunshine1",
            "123", "loveyou", "abc12345", "polkadot", "pokemon1", "water", "mickey1", "asdf1234", "qwert", "asdfg",
            "rustyboy", "shadow2", "think", "bombay", "111111a", "chicken1", "admin1", "blue2", "dream", "lollipop",
            "midnight", "phantom", "password123", "prince", "purple1", "qwe123", "scooter1", "sherry", "spiderman1",
            "spring", "sunshine2", "teacherrrr", "test123", "thumb", "thunder1", "trust", "victoria", "wolverine", "zxc123",
            "!@#$%^&", "M1ss@llt", "playstation", "ninja", "sophie1", "whatever2", "yankees1", "beach", "tennis", "tigger1",
            "whatever3", "111111b", "alexis1", "amanda1", "andrew1", "baseball1", "beethoven", "bitch1", "black1", "blue3",
            "chocolate1", "christi", "damian", "denise", "eminem", "ferrari", "flower1", "flower2", "forever", "friday",
            "garden", "golfer1", "green", "happy", "hello123", "jackie1", "jesus1", "jesus123", "jordan1", "justin1",
            "letmein123", "lifehack", "loveyou1", "mobile", "monkey1", "monkey123", "music", "nathan1", "new", "nicole1",
            "penguin1", "poohbear1", "princess2", "pumpkin", "purple2", "qazxswedcvfr", "ranger1", "redsox1", "rjrjrj",
            "rocky1", "samsung", "sandra1", "secret1", "security", "shadow3", "sharon", "sophie2", "spanish", "spider3",
            "star1", "strawberry", "summer3", "superman1", "sydney", "taylor1", "test1234", "testing123", "thomas1", "tiger1",
            "tiger123", "tigger2", "tigger3", "tigger4", "tigger5", "tigger6", "tigger7", "tigger8", "tigger9", "tigger10",
            "trad1234", "trust1", "victoria1", "whatever4", "whatever5", "whatever6", "whatever7", "yankees2", "yankees3",
            "#1Dad", "%TGB^YHN", "*H&B%G>X", "1", "10", "1000", "10001000", "1023456789", "1029384756", "11111111",
            "111111aaaa", "111111adam", "1112223333", "1112park", "1123581321", "1145141919", "11462926", "1212abab", "123",
            "1230159", "12345", "123456", "1313123", "1314917", "159357", "198420o", "198011", "1a", "1banana", "1buster",
            "1dallas", "1harley", "1him2her16", "1him2her", "1jordan", "1money", "1mustang", "2000", "202cb962ac59075b964b07152d234b70",
            "2025", "20031119", "2112", "2122", "2219909", "23WSSWSX", "252726897", "262427", "262876", "2flagstaff", "3085551212",
            "3105550101", "3105550102", "3135550103", "3235550105", "341724ms", "3444125", "3465701", "3475550104", "3morning", "425096k",
            "4444", "5201314", "590815", "598552", "5a", "654321", "6589upupmm", "694041264", "6c63a935aaharddisk", "7055680", "7055681",
            "7055682", "7055683", "7055684", "7055685", "7055687", "7055689", "7055700", "7055706", "7055707", "7055708", "7055709", "7055711",
            "7055713", "7055715", "7055716", "7055717", "7055718", "7055719", "7055720", "7055721", "7055722", "7055723", "7055725", "7055727",
            "7055729", "7055731", "7055732", "7055734", "7055735", "7055736", "7055737", "7055738", "7055739", "7055740", "7055741", "7055742",
            "7055744", "7055745", "7055746", "7055747", "7055748", "7055749", "941009", "968431", "999999", "a12345", "a5201314", "abc123",
            "abc123456", "abcd", "adam1", "adobe123___", "af882717", "alex", "alexis", "aliol506", "aol", "aol123", "april", "arsenal",
            "arsenal1", "asdasd", "asdfg", "asdfg123", "ashley1", "aslan123", "asshole", "axalan", "besiktas", "bigdick", "bigdog123",
            "bigman", "bin123", "black123", "blah123", "blessing", "bluemoon", "bond007", "chirs", "club47324", "cock", "coffee", "compaq123",
            "computer1", "cyebdgte", "d41d8cd98f00b204e9800998ecf8427e", "dada", "daddy", "daddys", "default", "devil777", "dfrfehh", "dodgers",
            "done8528", "dragon123", "eastgeomatic", "faryal", "fb4c55e72641fab9c9266bc4615faa1a", "folie1977", "foxtrot", "friendly",
            "ghjuhfvbjdn", "ghwevg", "glurgi", "gomen12345", "gondola", "gotyou", "hahaha"
        };
    }
}
