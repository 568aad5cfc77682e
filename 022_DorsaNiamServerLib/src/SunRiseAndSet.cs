/*
 * Computes today's sunrise and sunset for a configured location and keeps them in two shared
 * static DateTime fields, which other code reads through the properties. SetSunRiseSetTimes reads
 * latitude, longitude and the zenith option from config and gets the local UTC offset, then calls
 * CalcSunriseSunset. That method turns the date into a Julian day, gets the sun's right ascension
 * and declination from calcSunPos, and passes them to calcRTS for rise, transit and set hours. The
 * stored times are replaced only when an hour or minute changes, and time conditions are
 * readjusted after every run.
 */
using System;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib {

    internal static class SunRiseAndSet {

        //*****************************************************
        //
        //    PURPOSE: CALCULATES TODAYS SUNRISE AND SUNSET TIMES
        //     
        //    equations mapped below:
        //
        //    D        = Julian centuries since January, 1, 2000
        //    g        = Mean longitude (used in the following calcs)
        //
        //    GmstSecs = Greenwich Mean Sidereal Time
        //
        //    sunRise  = the calculated sunrise for latitude 
        //               and longitude
        //
        //    sunSet   = the calculated sunset for latitude 
        //               and longitude
        //
        //*****************************************************
        
        private struct Rts {
            /// <summary>
            /// Hours in 0..24 once calcRTS has converted them, or the sentinel ±100 when the sun
            /// never crosses the requested altitude that day.
            /// </summary>
            public double rise;
            public double transit;
            public double sett;

            public Rts(double rise, double transit, double sett) {
                this.rise = rise;
                this.transit = transit;
                this.sett = sett;
            }
        }

        public enum EZenithOption {
            OFFICIAL,
            CIVIL,
            NAUTICAL,
            ASTRONOMICAL,
            MAX_OPTIONS
        }

        private struct Position {
            public double lat;
            public double lng;
        }

        /// <summary>
        /// Sun altitudes in degrees, indexed by the EZenithOption value: −0.8333 for OFFICIAL, −6
        /// for CIVIL, −12 for NAUTICAL and −18 for ASTRONOMICAL.
        /// </summary>
        private static readonly double[] ZenithOptions = new[] {
            -0.8333333333333334,
            -6.0,
            -12.0,
            -18.0
        };

        /// <summary>
        /// Both start at 0:00, so the first SetSunRiseSetTimes run sees a change and logs the
        /// result unless both computed times are exactly 0:00.
        /// </summary>
        private static DateTime timeNextSunRise = new DateTime(2000, 1, 1, 0, 0, 0);
        private static DateTime timeNextSunSet = new DateTime(2000, 1, 1, 0, 0, 0);

        private const double r_to_d = 180 / Math.PI;
        private const double d_to_r = Math.PI / 180;
        /// <summary>
        /// convday turns hours into fractions of a day (6 h → 0.25), and convcircle turns degrees
        /// into fractions of a full turn (90° → 0.25).
        /// </summary>
        private const double convday = 1 / 24D;
        private const double convhour = 1 / 15D;
        private const double convmin = 1 / 60D;
        private const double convsec = 1 / 3600D;
        private const double convcircle = 1 / 360D;

        /// <summary>
        /// Returns local rise, transit and set hours for the day of jd. ra and decl are in degrees,
        /// atcr is the target altitude in degrees and timezone is in hours. Transit comes from the
        /// difference of right ascension plus longitude and sidereal angle, as a fraction of a
        /// turn.
        /// </summary>
        private static Rts calcRTS(double jd, double lat, double lng, double timezone, double atcr, double ra, double decl) {
            Rts rts = new Rts();

            timezone *= convday;
    
            double latitude = lat;
            double longitude = lng;
            // Puts the day on a .5 boundary, which marks 0h UT in Julian days; for example
            // 2451545.2 becomes 2451545.5.
            double JD = Math.Floor(jd) + 0.5;
            double UT = 0;

            double sidtime = sidTime(JD, UT);  

            // UT-Time of transit (Southing) in sideral time
            rts.transit = (ra + longitude - sidtime) / 360;
            
            atcr = ToRadians(atcr);
            latitude = ToRadians(latitude);
            decl = ToRadians(decl);

            // Cosine of the hour angle at which the sun reaches altitude atcr: (sin h0 − sin φ sin
            // δ) / (cos φ cos δ).
            double cost = ((Math.Sin(atcr) - Math.Sin(latitude) * Math.Sin(decl)) / (Math.Cos(latitude) * Math.Cos(decl)));

            //If |cost| < 1 there are two angles corresponding to the same Sunheight:
            if ((-1 < cost) && (cost < 1)) {
                // For example, cost 0.5 gives acos = 60°, and 60/360 = 0.1667 day, so rise falls 4
                // h before transit and set 4 h after.
                cost = ToDegrees(Math.Acos(cost)) * convcircle;
                // mod1 wraps the day fraction into 0..1 after the zone offset is added, then the
                // result is scaled to hours. For example, transit 0.95 plus offset 0.25 gives 1.2,
                // which wraps to 0.2, or 4.8 h.
                rts.rise = mod1(rts.transit - cost + timezone) * 24;
                rts.sett = mod1(rts.transit + cost + timezone) * 24;
                rts.transit = mod1(rts.transit + timezone) * 24;

            } else {     // If there is no sunset or sunrise this day then return fake time out of the range 0..23
                // cost ≥ 1 (sun stays below the altitude all day) gives −100, and cost ≤ −1 (sun
                // stays above it) gives +100. SetSunRiseSetTimes cannot build a DateTime from
                // either value, so it falls back to its defaults.
                cost = cost >= 0 ? -100 : 100;
                rts.rise = cost;
                rts.transit = cost;
                rts.sett = cost;
            }
            return rts;
        }

        /// <summary>
        /// Local Apparent Sidereal Time
        /// </summary>
        private static double sidTime(double jd, double lng) {
            // Greenwich mean sidereal angle minus lng, reduced to 0..360 by keeping the fractional
            // part of full turns; 370° → 1.0278 turns → 0.0278 → 10°. calcRTS passes 0 for lng.
            double GmstSecs;
            // The T terms use the day count at the .5 boundary, while the linear term uses jd as
            // given.
            double D = Math.Floor(jd) + 0.50 - 2451545.00;
            double T = D / 36525;

            GmstSecs = 280.46061837;
            GmstSecs += 360.98564736629 * (jd - 2451545.0);
            GmstSecs += 0.000387933 * T * T;
            GmstSecs -= T * T * T / 38710000;
            GmstSecs -= lng;
            GmstSecs *= convcircle;
            GmstSecs -= Math.Floor(GmstSecs);
            GmstSecs *= 360;

            return GmstSecs;     // return a value between 0 and 360 degrees
        }

        // //////////////////////////////////////////////////// 
        // updates the sun's position for the given date/time
        private static Position calcSunPos(double xjd, int hh, int mm, int ss, double dtimeofs) {            
            double tSunRA, tSunDec;     // calculated sun right ascension and declination
            
            double jd = xjd;

            //time as Julian centuries since J2000.0
            double D = (jd - 2451545.0) / 36525;

            // g is the sun's mean longitude, M its mean anomaly and C the equation of centre, and
            // their sum tetav is the true longitude, all in degrees with D in Julian centuries
            // since JD 2451545.0.
            double g = 280.46645 + 36000.76983 * D + 0.0003032 * D * D;

            double M = 357.5291 + 35999.0503 * D - 0.0001559 * D * D - 0.00000048 * D * D * D;
            double tMR = ToRadians(M); // mean anomaly, rad
            double C = (1.9146 - 0.004817 * D - 0.000014 * D * D) * Math.Sin(tMR);
            C = C + (0.019993 - 0.000101 * D) * Math.Sin(2 * tMR) + 0.00029 * Math.Sin(3 * tMR);

            double tetav = g + C;

            // calculate the longitude
            double omegaL = 125.04 - 1934.136 * D;
            // Apparent longitude, corrected through omegaL, the longitude of the moon's ascending
            // node.
            double L = tetav - 0.00569 - 0.00478 * Math.Sin(ToRadians(omegaL));
            double L_RAD = ToRadians(L);

            // obliquity of the ecliptic
            double epsilon0 = 23.4391666666667 - 0.0130041666666666 * D - 0.000000163888888 * D * D + 0.0000000503611111111 * D * D * D;
            double epsilon = ToRadians(epsilon0 + 0.00256 * Math.Cos(ToRadians(omegaL)));

            // Right ascension = atan2(cos ε sin L, cos L) in degrees. The result is returned in
            // lng and the declination in lat, which is how CalcSunriseSunset reads them.
            tSunRA = MyAtan2(Math.Cos(epsilon) * Math.Sin(L_RAD), Math.Cos((L_RAD)));
            
            // special value if sunRA is negative
            if (tSunRA < 0) {
                tSunRA = 360 + tSunRA;
            }
                                    
            // Declination δ = asin(sin ε sin L), in degrees.
            tSunDec = ToDegrees(Math.Asin(Math.Sin(epsilon) * Math.Sin(L_RAD)));

            Position sunPos = new Position();
                
            sunPos.lat = tSunDec;
            sunPos.lng = tSunRA;

            return sunPos;
        }

        private static double ToRadians(double x) {
              return x * d_to_r;
        }

        private static double ToDegrees(double x) {
            return x * r_to_d;
        }

        /// <summary>
        /// Quadrant-correcting arctangent in degrees, 0..360: y = 1, x = −1 gives atan = −45 plus
        /// 180 = 135, and y = −1, x = 1 gives −45 plus 360 = 315. With x = 0, y/x becomes huge and
        /// the result is about ±90.
        /// </summary>
        private static double MyAtan2(double y, double x) {
            x = (x == 0 ? 1e-30 : x);       // avoiding a divide by 0
            double ret = ToDegrees(Math.Atan(y / x));
            if (x < 0) {
                ret = 180 + ret;
            }
            if (ret < 0) {
                ret = 360 + ret;
            }
            return ret;
        }

        // return a value between 0 and 1
        private static double mod1(double t) {
            // Keeps the fractional part and mirrors negatives: 1.3 → 0.3 and −0.25 → 0.75.
            double ct = t;
            t = Math.Abs(t);
            t -= Math.Floor(t);
            if (ct < 0)
                t = 1 - t;
            return t;
        }

        /// <summary>
        /// Meeus-style Julian day. Jan and Feb count as months 13 and 14 of the previous year. For
        /// 2000-01-01: year 1999, month 13, d2 = 2 − 19 + 4 = −13, 2452653 + 428 + 1 − 13 − 1524.5
        /// = 2451544.5.
        /// </summary>
        private static double getJulianDate(DateTime date) {
            int year = date.Year;
            int month = date.Month;
            int day = date.Day;

            int hour = date.Hour;
            int min = date.Minute;
            int sec = date.Second;

            double d1, d2, dtFinal;

            if (month < 3) {
                year--;
                month = month + 12;
            }

            // Packs the shifted date as yyyymmdd so it can be compared with 15821015, where the
            // Gregorian century correction d2 starts to apply.
            d1 = day + month * 100 + year * 10000;

            if (d1 >= 1582 * 10000 + 10 * 100 + 15) {
                d2 = Math.Floor((double)year / 100);
                d2 = 2 - d2 + Math.Floor((double)d2/4);
            } else {
                d2 = 0;
            }

            dtFinal = Math.Floor(365.25 * (year + 4716)) 
                    + Math.Floor(30.6001 * (month + 1))
                    + day + d2 - 1524.5;
            dtFinal = dtFinal + hour/24 
                    + min / 1440
                    + sec / 86400;

            return dtFinal;
        }

        public static DateTime NextSunRiseTime {
            get {
                return timeNextSunRise;
            }
        }

        public static DateTime NextSunSetTime {
            get {
                return timeNextSunSet;
            }
        }

        public static string strNextSunRise {
            get {
                // "t" is the short time pattern of the current culture.
                return timeNextSunRise.ToString("t");
            }
        }

        public static string strNextSunSet {
            get {
                return timeNextSunSet.ToString("t");
            }
        }
        /// <summary>
        /// calculate Sunrise and Sunset times
        /// </summary>
        /// <param name="sunr">double sunrise</param>
        /// <param name="suns">double sunset</param>
        /// <param name="latitude">latitude</param>
        /// <param name="longitude">longitude</param>
        /// <param name="localOffset">localOffset</param>
        /// <param name="date">date</param>
        /// <param name="zenithOpt">zenithOpt</param>
        public static void CalcSunriseSunset(out double sunr, out double suns, double latitude, double longitude, double localOffset, DateTime date, EZenithOption zenithOpt) {
            
            // localOffset is in hours. Longitude is negated before calcRTS, which adds it to the
            // right ascension. sunr and suns come back as local hours or as the ±100 sentinel.
            double JD = getJulianDate(date);
            Position SunPos = calcSunPos(JD, 0, 0, 0, localOffset);

            Rts rts = calcRTS(JD, latitude, -longitude, localOffset, ZenithOptions[(int)zenithOpt], SunPos.lng, SunPos.lat);
            sunr = rts.rise;
            suns = rts.sett;
        }
        public static void SetSunRiseSetTimes() {
            var configLongitude = mServerManager._getConfigItem(ECfgGroup.SunRiseSet, "LONGITUDE");
            var configLatitude = mServerManager._getConfigItem(ECfgGroup.SunRiseSet, "LATITUDE");
            
            string strLongitude = configLongitude.Value;
            // Config values are "degrees:minutes", such as "-73:30".
            string[] strLong = strLongitude.Split(':');

            string strLatitude = configLatitude.Value;
            string[] strLat = strLatitude.Split(':');

            double longitude = 0;
            try {
                // "-73:30" gives 73 + 0.5, which the leading '-' makes −73.5. The sign is read
                // from the text because "-0:30" parses to 0. A missing ':' or a bad number logs an
                // error and leaves 0.
                longitude = Math.Abs(Convert.ToInt16(strLong[0])) + Convert.ToDouble(strLong[1])/60;
                if (strLong[0][0] == '-') {
                    longitude = -longitude;
                }
            } catch {
                mServerManager.Log("There is a problem in your longitude setting. Go to mControl settings page to fix it.", ELogMsgType.ERROR);
            }
  
            double latitude = 0;
            try {
                latitude = Math.Abs(Convert.ToInt16(strLat[0])) + Convert.ToDouble(strLat[1]) / 60;
                if (strLat[0][0] == '-') {
                    latitude = -latitude;
                }
            } catch {
                mServerManager.Log("There is a problem in your latitude setting. Go to mControl settings page to fix it.", ELogMsgType.ERROR);
            }

            DateTime timeNow = DateTime.Now;
            TimeSpan offsetV = TimeZone.CurrentTimeZone.GetUtcOffset(timeNow);
            // The offset is in fractional hours: +05:30 gives 5.5, and −03:30 gives −3 + (−0.5) =
            // −3.5.
            double offset = offsetV.Hours + offsetV.Minutes/60.0;

            EZenithOption zenithOption;
            try {
                // The enum name is read from config; a missing or unparsable value falls back to
                // CIVIL.
                string sp = mServerManager.GetConfigString("mAuServer.SunRiseZenith", EZenithOption.CIVIL.ToString());
                zenithOption = (EZenithOption) Enum.Parse(typeof (EZenithOption), sp);
            } catch {
                zenithOption = EZenithOption.CIVIL;
            }
            
            try {
                double sunrise;
                double sunset;

                CalcSunriseSunset(out sunrise, out sunset, latitude, longitude, offset, DateTime.Now, zenithOption);

                // Truncates to whole minutes: 6.75 gives 6:45, and 17.999 gives 17:59.
                int hRise = (int)sunrise;
                int mRise = (int)((sunrise - hRise) * 60);
                int hSet = (int)sunset;
                int mSet = (int)((sunset - hSet) * 60);

                // Rebuilds and logs the times only when an hour or minute differs; seconds are
                // always set to 10.
                if ((hRise != timeNextSunRise.Hour) || (mRise != timeNextSunRise.Minute) || (hSet != timeNextSunSet.Hour) || (mSet != timeNextSunSet.Minute)) {
                    timeNextSunRise = new DateTime(timeNow.Year, timeNow.Month, timeNow.Day, hRise, mRise, 10);
                    timeNextSunSet = new DateTime(timeNow.Year, timeNow.Month, timeNow.Day, hSet, mSet, 10);

                    mServerManager.Log(
                        String.Format(
                            "Todays the sun rises/sets @ {0}/{1} ({2}) for LONG/LAT/TZ = {3}/{4}/{5}",
                            strNextSunRise, strNextSunSet, zenithOption.ToString(),
                            configLongitude.Value, configLatitude.Value, CurrentTimeZoneName));
                }
            } catch (Exception e) {
                // Reached, for example, when the ±100 sentinel makes the DateTime constructor
                // throw, and then 6:00 and 18:00 are used.
                mServerManager.LogEx("Error in calculating sun-rise and sun-set values. Default to 6:00 AM/PM", e);

                timeNextSunRise = new DateTime(timeNow.Year, timeNow.Month, timeNow.Day, 6, 0, 10);
                timeNextSunSet = new DateTime(timeNow.Year, timeNow.Month, timeNow.Day, 18, 0, 10);
            }

            // Runs after every calculation, changed or not.
            Conditions.ConditionsFactory.AdjustTimeConditions();
        }

        public static string CurrentTimeZoneName {
            get {
                if(TimeZone.CurrentTimeZone.IsDaylightSavingTime(DateTime.Now)) {
                    return TimeZone.CurrentTimeZone.DaylightName;
                }
                return TimeZone.CurrentTimeZone.StandardName;
            }
        }
    }
}
