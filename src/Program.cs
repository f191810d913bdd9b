/*
 * Runs a check and calibration sequence for a 3245A source measured by a 3458A meter, both driven
 * over GPIB through the VISA calls in visa32. Main parses UserParameters and, if they are valid,
 * Calibrate connects both instruments, checks the line frequency, then runs smoke tests,
 * performance checks, pre-calibration checks, the calibration and post-calibration checks as the
 * flags select. Each measurement goes through TestSingleValue and lands in one of the static Tests
 * lists, and WriteResults writes every list to a new CSV after each point. Static fields hold the
 * VISA handles, the meter wait time and running temperature and line-frequency extremes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text;
using System.IO;
using System.Globalization;

namespace Anagram
{
    class Program
    {
        static ConsoleLog log = new ConsoleLog();
        /// <summary>
        /// VISA session handles: RM comes from viOpenDefaultRM, SRC and DMM from Connect. Query and
        /// Command label a device "DMM" by comparing with DMM and call anything else "SRC".
        /// </summary>
        static int RM = 0;
        static int DMM = 0;
        static int SRC = 0;
        /// <summary>
        /// Counts every empty read in Query over the whole run; it is reported in Calibrate's final
        /// summary.
        /// </summary>
        static int noOfDelayedWaits = 0;
        /// <summary>
        /// Delay before each read attempt of a triggered meter reading, set once in Calibrate from
        /// NPLC and the measured line frequency.
        /// </summary>
        private static int NplcInMS;

        static double lineFrequency;
        static double temperature;
        /// <summary>
        /// The minimums start high and the maximums start low, so the first temperature between 0
        /// and 100 and the first line frequency between 0 and 100 replace both extremes.
        /// </summary>
        static double maxTemp = 0;
        static double minTemp = 100;
        static double maxLineFrequency = 0;
        static double minLineFrequency = 100;
        static DateTime calStartTime, calEndTime;
        static TimeSpan elapsedCalTime;

        /// <summary>
        /// Each list stays null until its stage starts; the CSV writers skip null lists, so a
        /// results file holds only the stages reached so far.
        /// </summary>
        static Tests performanceResults;
        static Tests calibrationResults;
        static Tests preCalibrationResults;
        static Tests postCalibrationResults;

        /// <summary>
        /// Both need log, which is declared above them because static initialisers run in text
        /// order.
        /// </summary>
        static UserParameters userParameters = new UserParameters(log);
        static Utils utils = new Utils(log);

        /// <summary>
        /// Each row is (range, target magnitude, allowed error). ErrorBounds keys a row by range
        /// plus value, so TargetError interpolates linearly between neighbouring rows of one range.
        /// It must stay above any Tests initialiser whose tests leave accuracy at zero, since
        /// Tests.Add reads it during static initialisation.
        /// </summary>
        public static ErrorBounds DCVErrorBounds = new ErrorBounds(CalType.DCV)  // error bounds in volts
        {
            new ErrorBound(1, 0     , 31e-6),    // 1V range, all targets 0 to 1.25V
            new ErrorBound(1, 0.625 , 57e-6),
            new ErrorBound(1, 1.25  , 84e-6),
            new ErrorBound(10, 0    , 180e-6),    // 10V range, all targets 0 to 10.25V
            new ErrorBound(10, 5.125, 375e-6),
            new ErrorBound(10, 10.25, 570e-6)     
        };

        /// <summary>
        /// Four current ranges, each with rows at zero, half scale and full scale; TargetError
        /// places a magnitude in the smallest range whose full scale is at least that magnitude.
        /// </summary>
        public static ErrorBounds DCIErrorBounds = new ErrorBounds(CalType.DCI)
        {
            new ErrorBound(0.0001, 0    , 3.3e-9),    // 100uA range, all targets 0 to 100uA
            new ErrorBound(0.0001, 50e-6, 5.9e-9),
            new ErrorBound(0.0001, 100e-6, 8.5e-9),
            new ErrorBound(0.001, 0     , 20e-9),     // 1mA range, all targets 0 to 1mA
            new ErrorBound(0.001, 500e-6, 46e-9),
            new ErrorBound(0.001, 1e-3  , 72e-9),
            new ErrorBound(0.01, 0      , 220e-9),    // 10mA range, all targets 0 to 10mA
            new ErrorBound(0.01, 5e-3  , 590e-9),
            new ErrorBound(0.01, 10e-3  , 960e-9),
            new ErrorBound(0.1, 0       , 3300e-9),    // 100mA range, all targets 0 to 100mA
            new ErrorBound(0.1, 50e-3  , 13400e-9),
            new ErrorBound(0.1, 100e-3  , 23500e-9)
        };

        /// <summary>
        /// The constructor without a CalType makes DCV tests; range and accuracy are given
        /// explicitly, so Tests.Add only numbers them.
        /// </summary>
        static Tests dcvSmokeTests = new Tests()
        { 

            new Test(Resolution.HIGH, 1, 1, 50e-3),       // 1, 50mV
            new Test(Resolution.LOW, 10, -10, 500e-3)     // -10,500mV 
        };

        static Tests dciSmokeTests = new Tests()
        {
            new Test(CalType.DCI, Resolution.HIGH, 1E-3, 1E-3, 50e-6),        // 1mA, 50uA 
            new Test(CalType.DCI, Resolution.LOW, 10E-3, -10E-3, 500e-6)      // -10mA, 500uA 
        };

        /// <summary>
        /// Each range is tested at zero and at half and full scale of both signs, with a fixed
        /// allowed error; the constructor also stores it as parts per million of range, so 84e-6 on
        /// the 1 V range gives 84.
        /// </summary>
        static Tests dcvPerformanceTests = new Tests()
        { 
          // from 3245A 5700A operating manual page 2-10

            new Test(Resolution.HIGH, 1, 1.25,   84e-6),    // 1, 1.25V, 84uV
            new Test(Resolution.HIGH, 1, 0.625,  57e-6),   // 1, 0.625V, 57uV
            new Test(Resolution.HIGH, 1, 0,  31e-6),      // 1, 0V, 31uV
            new Test(Resolution.HIGH, 1,-0.625,  57e-6),   // 1,-0.625V, 57uV
            new Test(Resolution.HIGH, 1,-1.25,   84e-6),    // 1 -1.25V, 84uV

            new Test(Resolution.HIGH, 10, 10.25, 570e-6),   // 10, 10.25V, 570uV
            new Test(Resolution.HIGH, 10,  5.125,375e-6),   // 10 5.125V, 375uV
            new Test(Resolution.HIGH, 10,  0    ,180e-6),   // 10 0V, 180uV
            new Test(Resolution.HIGH, 10, -5.125,375e-6),   // 10 -5.125V, 375uV
            new Test(Resolution.HIGH, 10,-10.25, 570e-6),   // 10 -10.25V, 570uV

            new Test(Resolution.LOW, 0.15625, 0.15625, 1000e-6),  //0.15625 0.15625V, 1mV
            new Test(Resolution.LOW, 0.15625,  0.07813, 860e-6),         // 0.15625, 78.13mV, 860uV
            new Test(Resolution.LOW, 0.15625,  0      , 730e-6),        // 0.15625,    0mV, 730uV 
            new Test(Resolution.LOW, 0.15625, -0.07813, 860e-6),        // 0.15625, -78.13mV, 860uV 
            new Test(Resolution.LOW, 0.15625, -0.15625,1000e-6),        // 0.15625, -156.25mV,1mV 

            new Test(Resolution.LOW, 0.3125,  0.3125, 1830e-6),            // 0.3125  0.3125V,1.83mV 
            new Test(Resolution.LOW, 0.3125,  0.15625,1570e-6),             // 0.3125 156.25mV,1.57mV 
            new Test(Resolution.LOW, 0.3125,  0,      1300e-6),             // 0.3125 0V,1.3mV 
            new Test(Resolution.LOW, 0.3125, -0.15625,1570e-6),             // 0.3125 -156.25mV,1.57mV 
            new Test(Resolution.LOW, 0.3125, -0.3125, 1830e-6),             // 0.3125 -0.3125V,1.83mV 

            new Test(Resolution.LOW, 0.625, 0.625,3560e-6),     // 0.625 0.625V,3.56mV 
            new Test(Resolution.LOW, 0.625,  0.3125,3030e-6),     // 0.625,0.3125V,3.03mV 
            new Test(Resolution.LOW, 0.625,  0,     2500e-6),     // 0.625,0V,2.5mV 
            new Test(Resolution.LOW, 0.625, -0.3125,3030e-6),     // 0.625,-0.3125V,3.03mV 
            new Test(Resolution.LOW, 0.625, -0.625,3560e-6),     // 0.625,-0.625V,3.56mV 

            new Test(Resolution.LOW, 1.25, 1.25,    6730e-6),     // 1.25,1.25V,6.73mV 
            new Test(Resolution.LOW, 1.25, 0.625,   5660e-6),     // 1.25,0.625V,5.66mV 
            new Test(Resolution.LOW, 1.25, 0,       4600e-6),     // 1.25,0V,4.6mV 
            new Test(Resolution.LOW, 1.25, -0.625,  5660e-6),     // 1.25,-.625V,5.66mV 
            new Test(Resolution.LOW, 1.25, -1.25,   6730e-6),    // 1.25,-1.25V,6.73mV 

            new Test(Resolution.LOW, 2.5, 2.5,   13500e-6),     // 2.5, 2.5V,13.5mV 
            new Test(Resolution.LOW, 2.5, 1.25,  11300e-6),     // 2.5, 1.25V,11.3mV 
            new Test(Resolution.LOW, 2.5, 0,      9200e-6),     // 2.5, 0V,9.2mV 
            new Test(Resolution.LOW, 2.5, -1.25, 11300e-6),     // 2.5, -1.25V,11.3mV 
            new Test(Resolution.LOW, 2.5, -2.5,  13500e-6),     // 2.5, -2.5V,13.5mV 

            new Test(Resolution.LOW, 5, 5,   28000e-6),     // 5, 5V,28mV 
            new Test(Resolution.LOW, 5, 2.5, 24000e-6),     // 5, 2.5V,24mV 
            new Test(Resolution.LOW, 5, 0,   19000e-6),     // 5, 0V,19mV 
            new Test(Resolution.LOW, 5, -2.5,24000e-6),     // 5, -2.5V,24mV 
            new Test(Resolution.LOW, 5, -5,  28000e-6),     // 5, -5V,28mV 

            new Test(Resolution.LOW, 10, 10,   54000e-6),    // 10, 10V,54mV 
            new Test(Resolution.LOW, 10, 5,    46000e-6),     // 10, 5V,46mV 
            new Test(Resolution.LOW, 10, 0,    37000e-6),     // 10, 0V,37mV 
            new Test(Resolution.LOW, 10, -5,   46000e-6),     // 10, -5V,46mV 
            new Test(Resolution.LOW, 10, -10,  54000e-6),    // 10, -10V,54mV 
        };

        /// <summary>
        /// Same layout as the voltage table but for current, using the constructor that takes
        /// CalType.DCI.
        /// </summary>
        static Tests dciPerformanceTests = new Tests()
        { 
          // from 3245A 5700A operating manual page 2-10

            new Test(CalType.DCI, Resolution.HIGH, 100e-6, 100e-6, 8.5e-9),  // 100uA, 100uA, 8.5nA
            new Test(CalType.DCI, Resolution.HIGH, 100e-6,  50e-6, 5.9e-9),  // 100uA, 50uA, 5.9nA
            new Test(CalType.DCI, Resolution.HIGH, 100e-6,   0   , 3.3e-9),  // 100uA, 0, 3.3nA
            new Test(CalType.DCI, Resolution.HIGH, 100e-6,  -50e-6, 5.9e-9),  // 100uA, -50uA, 5.9nA
            new Test(CalType.DCI, Resolution.HIGH, 100e-6,  -100e-6, 8.5e-9),  // 100uA, -100uA, 8.5nA

            new Test(CalType.DCI, Resolution.HIGH, 1E-3,  1E-3, 72e-9),   // 1mA, 1mA, 72nA
            new Test(CalType.DCI, Resolution.HIGH, 1E-3,  0.5E-3, 46e-9),   // 1mA, 0.5mA, 46nA
            new Test(CalType.DCI, Resolution.HIGH, 1E-3,   0   , 20e-9),   // 1mA, 0, 20nA
            new Test(CalType.DCI, Resolution.HIGH, 1E-3,  -0.5E-3, 46e-9),   // 1mA, -0.5mA, 46nA
            new Test(CalType.DCI, Resolution.HIGH, 1E-3,  -1E-3, 72e-9),    // 1mA, -1mA, 72nA

            new Test(CalType.DCI, Resolution.HIGH, 10E-3,  10E-3, 960e-9),  // 10mA, 10mA, 960nA
            new Test(CalType.DCI, Resolution.HIGH, 10E-3,  5E-3, 59e-8),  // 10mA, 5mA, 590nA
            new Test(CalType.DCI, Resolution.HIGH, 10E-3,   0   , 22e-8),  // 10mA, 0, 220nA
            new Test(CalType.DCI, Resolution.HIGH, 10E-3,  -5E-3, 59e-8),  // 10mA, -5mA, 590nA
            new Test(CalType.DCI, Resolution.HIGH, 10E-3, -10E-3, 960e-9),   // 10mA, -10mA, 960nA

            new Test(CalType.DCI, Resolution.HIGH, 100E-3, 100E-3, 23500e-9),   // 100mA, 100mA, 23.5uA
            new Test(CalType.DCI, Resolution.HIGH, 100E-3,  50E-3, 134e-7),   // 100mA, 50mA, 13.4uA
            new Test(CalType.DCI, Resolution.HIGH, 100E-3,   0,    330e-8),   // 100mA, 0, 3.3uA
            new Test(CalType.DCI, Resolution.HIGH, 100E-3, -50E-3, 134e-7),   // 100mA, -50mA, 13.4uA
            new Test(CalType.DCI, Resolution.HIGH, 100E-3,-100E-3, 23500e-9),    // 100mA, -100mA, 23.5uA


            new Test(CalType.DCI, Resolution.LOW, 100e-6, 100e-6, 630e-9),  // 100uA, 100uA, 630nA
            new Test(CalType.DCI, Resolution.LOW, 100e-6,  50e-6, 505e-9),  // 100uA, 50uA, 505nA
            new Test(CalType.DCI, Resolution.LOW, 100e-6,   0,    380e-9),  // 100uA, 0, 380nA
            new Test(CalType.DCI, Resolution.LOW, 100e-6,  -50e-6, 505e-9),  // 100uA, -50uA, 505nA
            new Test(CalType.DCI, Resolution.LOW, 100e-6,  -100e-6, 630e-9),  // 100uA, -100uA, 630nA

            new Test(CalType.DCI, Resolution.LOW, 1E-3,  1E-3, 6.3e-6),  // 1mA, 1mA, 6.3uA
            new Test(CalType.DCI, Resolution.LOW, 1E-3,  0.5E-3, 5.1e-6),  // 1mA, 0.5mA, 5.1uA
            new Test(CalType.DCI, Resolution.LOW, 1E-3,   0   , 3.8e-6),  // 1mA, 0, 3.8uA
            new Test(CalType.DCI, Resolution.LOW, 1E-3,  -0.5E-3, 5.1e-6),  // 1mA, -0.5mA, 5.1uA
            new Test(CalType.DCI, Resolution.LOW, 1E-3,  -1E-3, 6.3e-6),   // 1mA, -1mA, 6.3uA

            new Test(CalType.DCI, Resolution.LOW, 10E-3,  10E-3, 82e-6),  // 10mA, 10mA, 82uA
            new Test(CalType.DCI, Resolution.LOW, 10E-3,  5E-3, 67e-6),  // 10mA, 5mA, 67uA
            new Test(CalType.DCI, Resolution.LOW, 10E-3,   0   , 52e-6),  // 10mA, 0, 52uA
            new Test(CalType.DCI, Resolution.LOW, 10E-3,  -5E-3, 67e-6),  // 10mA, -5mA, 67uA
            new Test(CalType.DCI, Resolution.LOW, 10E-3, -10E-3, 82e-6),   // 10mA, -10mA, 82uA

            new Test(CalType.DCI, Resolution.LOW, 100E-3, 100E-3, 720e-6),   // 100mA, 100mA, 720uA
            new Test(CalType.DCI, Resolution.LOW, 100E-3,  50E-3, 560e-6),   // 100mA, 50mA, 560uA
            new Test(CalType.DCI, Resolution.LOW, 100E-3,   0,    400e-6),   // 100mA, 0, 400uA
            new Test(CalType.DCI, Resolution.LOW, 100E-3, -50E-3, 560e-6),   // 100mA, -50mA, 560uA
            new Test(CalType.DCI, Resolution.LOW, 100E-3,-100E-3, 720e-6),    // 100mA, -100mA, 720uA
        };

        /// <summary>
        /// Calibrate catches its own errors, so these handlers mainly see exceptions from parameter
        /// processing, such as the DCI-only rejection or an unsupported field type. Both print to
        /// the console only, not to the log file, and then list the switches.
        /// </summary>
        static void Main(string[] args)
        {
            // Instrument replies, commands and the CSV use '.' as the decimal point, whatever the
            // PC's locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            try
            {
                log.Write("*** 3245A calibration v0.2 ***");

                // A help request or an invalid parameter returns false and skips straight to the
                // closing log line.
                if (userParameters.ProcessParameters(args))
                    Calibrate();

            }
            catch (AnagramException ex)
            {
                Console.WriteLine("*** Exception - " + ex.Message + " ***");
                userParameters.ListCommands();
            }
            catch (Exception ex)
            {
                Console.WriteLine("*** Exception reported - " + ex + " ***");
                userParameters.ListCommands();
            }

            log.Write("*** 3245A calibration ended ***");
        }

        /// <summary>
        /// Opens the instrument at the given GPIB address and polls it for an identity reply,
        /// resetting it only if the reply contains checkString. A silent or wrong instrument is
        /// only logged, and DEVICE keeps the handle returned by viOpen.
        /// </summary>
        private static void Connect(int RM, int ADDRESS, string checkString, out int DEVICE)
        {
            log.Write("*** Connection attempt to " + checkString + " on GPIB '" + ADDRESS + "'... ***");

            // The resource string is built from the address, for example address 9 gives
            // "GPIB0::9::INSTR"; 20000 is the open timeout in milliseconds.
            visa32.viOpen(RM, "GPIB0::" + ADDRESS + "::INSTR", 0, 20000, out DEVICE);
            visa32.viPrintf(DEVICE, "END ALWAYS\n");

            string response = string.Empty;
            bool isLive = false;
            int timeout = 0;

            // Up to 99 rounds, and each Query inside retries up to ten reads, so a silent
            // instrument holds up startup for a long time before Connect gives up.
            while (timeout < 99 && !isLive)
            {
                response = Query(DEVICE, "ID?");

                isLive = response.Trim().Length > 0;

                if (!isLive)
                {
                    log.Write("(no answer)");

                    // Second try with the common "*IDN?" query for instruments that do not answer
                    // "ID?".
                    response = Query(DEVICE, "*IDN?");

                    isLive = response.Trim().Length > 0;
                }

                if (!isLive)
                {
                  
                    log.Write("(no answer)");
                    log.Write("Waiting 5 seconds and then retrying");

                    Thread.Sleep(5000);

                    // Each failed round also sends "ABORT 7" and "CLEAR 7" before the next query.
                    Command(DEVICE, "ABORT 7");
                    Command(DEVICE, "CLEAR 7");
                }
                else
                    log.Write("Found instrument '" + response + "' on GPIB address '" + ADDRESS + "'");

                timeout++;
            }

            // A mismatch only logs; Calibrate carries on with the handle from viOpen.
            if (!isLive || (isLive && !response.Contains(checkString)))
                log.Write("*** Couldn't communicate with " + checkString + " on GPIB address '" + ADDRESS + "' ***");
            else
            {
                // Only an instrument whose reply contains checkString is reset, and "END ALWAYS"
                // is sent again after the reset.
                Command(DEVICE, "RESET");

                Command(DEVICE, "END ALWAYS");
            }
        }

        /// <summary>
        /// Runs every selected stage in a fixed order: connect, status, line-frequency check, meter
        /// setup, smoke tests, performance, pre-calibration checks, calibration, post-calibration
        /// checks. Any exception ends the sequence, and the finally block still logs the run
        /// summary, resets both instruments and closes the sessions.
        /// </summary>
        private static void Calibrate()
        {
            try
            {
                // The resource manager must be open before Connect uses RM.
                visa32.viOpenDefaultRM(out RM);

                log.Write("*** Channel " + userParameters.CHANNEL + " ***");

                Connect(RM, userParameters.GPIB3245, "3245", out SRC);
                Connect(RM, userParameters.GPIB3458, "3458", out DMM);

                log.Write("*** 3245 status ***");
                // The replies are only logged by Query; nothing here checks them.
                Query(SRC, "REV?");
                Query(SRC, "CALSTR?");
                Query(SRC, "CALNUM?");
                Query(SRC, "ERRSTR?");

                Command(SRC, "LOCAL");
                Command(SRC, "INBUF ON");
                Command(SRC, "OFORMAT ASCII");

                log.Write("*** 3458 status ***");

                ReadTemperature(DMM);
                log.Write("TEMP? " + string.Format("{0:0.000000}", temperature));

                ReadLineFrequency(DMM);
                log.Write("LINE? " + string.Format("{0:0.000000}", lineFrequency));

                // Only 40 to 70 Hz is accepted because the meter wait time is derived from it; a
                // failed "LINE?" read gives 0 from QueryAsDouble and is rejected here.
                if (lineFrequency > 70 || lineFrequency < 40)
                    throw new AnagramException("invalid line frequency '" + lineFrequency + "'");

                Query(DMM, "REV?");
                Query(DMM, "CALSTR?");
                Query(DMM, "CALNUM?");
                Query(DMM, "ERRSTR?");

                Command(DMM, "INBUF ON");
                Command(DMM, "OFORMAT ASCII");

                calStartTime = DateTime.Now;

                // Integration time plus a margin: NPLC 100 at 50 Hz is 2 s, and a 50% allowance
                // gives 3000 ms.
                NplcInMS = (int)Math.Ceiling((userParameters.NPLC / lineFrequency) * 1000 * (1 + userParameters.METERRESPONSEALLOWANCEPERCENT / 100.0));
                log.Write("wait time is " + NplcInMS + "ms");

                Command(SRC, "USE CHAN" + userParameters.CHANNEL);
                Command(SRC, "LOCAL");

                // The meter's integration, autorange and autozero are set once here;
                // TestSingleValue later switches only its function.
                Command(DMM, "NPLC " + userParameters.NPLC);
                Command(DMM, "RANGE AUTO");
                Command(DMM, "AZERO " + (userParameters.AUTOZERO ? "ON" : "OFF"));


                if (userParameters.RUNSMOKETEST)
                {
                    log.Write("*** smoke tests ***");

                    // For BOTH the smoke tests use only the DCV list, after the user moves the
                    // cable to the voltage terminals; the DCI list runs only when CALTYPE is DCI.
                    if (userParameters.CALTYPE == CalType.BOTH)
                        WaitForUser(CalType.DCV);

                    foreach (Test test in (userParameters.CALTYPE == CalType.DCV || userParameters.CALTYPE == CalType.BOTH) ? dcvSmokeTests : dciSmokeTests    )
                    {
                        Test afterTest = TestSingleValue(test);

                        if (!afterTest.IsWithinRange())
                        {
                            log.Write("*** failed smoke test ***");

                            // The throw skips every later stage; the catch below prints it and the
                            // finally block still resets the instruments.
                            throw new AnagramException("Smoke test on " + test + " failed (are cables connected correctly for " + userParameters.CALTYPE + " function test on channel " + userParameters.CHANNEL + "?)");
                        }
                    }

                    log.Write("*** passed smoke tests ***");
                }

                // With DISP off, the display text is set to a blank.
                Command(SRC, userParameters.DISP ? "DISP ON" : "DISP OFF,' '");
                Command(DMM, userParameters.DISP ? "DISP ON" : "DISP OFF,' '");

                if (userParameters.RUNPERFORMANCECHECK)
                {
                    log.Write("*** performance tests ***");

                    // For BOTH, voltage points run first and the user is asked to move the cable
                    // before the current points.
                    if (userParameters.CALTYPE == CalType.DCV || userParameters.CALTYPE == CalType.BOTH)
                        RunPerformanceCheck(CalType.DCV);

                    if (userParameters.CALTYPE == CalType.BOTH)
                        WaitForUser(CalType.DCI);

                    if (userParameters.CALTYPE == CalType.DCI || userParameters.CALTYPE == CalType.BOTH)
                        RunPerformanceCheck(CalType.DCI);
                }

                if (userParameters.RUNPRECALCHECK)
                {
                    log.Write("*** run detailed pre-calibration check ***");

                    // A fresh list each run; RunDetailedCheck adds DCV and then DCI results to it
                    // by reference.
                    preCalibrationResults = new Tests();

                    if (userParameters.CALTYPE == CalType.BOTH)
                        WaitForUser(CalType.DCV);

                    if (userParameters.CALTYPE == CalType.DCV || userParameters.CALTYPE == CalType.BOTH)
                        RunDetailedCheck(ref preCalibrationResults, CalType.DCV);

                    if (userParameters.CALTYPE == CalType.BOTH)
                        WaitForUser(CalType.DCI);

                    if (userParameters.CALTYPE == CalType.DCI || userParameters.CALTYPE == CalType.BOTH)
                        RunDetailedCheck(ref preCalibrationResults, CalType.DCI);
                }

                if (userParameters.RUNCALIBRATION)
                {
                    log.Write("*** calibration ***");
                    RunCalibration(userParameters.CALTYPE);
                }

                if (userParameters.RUNPOSTCALCHECK)
                {
                    log.Write("*** run detailed post-calibration check ***");

                    postCalibrationResults = new Tests();

                    if (userParameters.CALTYPE == CalType.BOTH)
                        WaitForUser(CalType.DCV);

                    if (userParameters.CALTYPE == CalType.DCV || userParameters.CALTYPE == CalType.BOTH)
                        RunDetailedCheck(ref postCalibrationResults, CalType.DCV);

                    if (userParameters.CALTYPE == CalType.BOTH)
                        WaitForUser(CalType.DCI);

                    if (userParameters.CALTYPE == CalType.DCI || userParameters.CALTYPE == CalType.BOTH)
                       RunDetailedCheck(ref postCalibrationResults, CalType.DCI);
                }

            }
            catch (AnagramException ex)
            {
                // Errors go to the console only, not to the log file; returning here still runs
                // the finally block.
                Console.WriteLine("*** Exception - " + ex.Message + " ***");
                return;
            }
            catch (Exception ex)
            {
                Console.WriteLine("*** Exception reported - " + ex + " ***");
                return;
            }
            finally
            {
                // Logged even after a failure; elapsedCalTime stays zero if WriteResults never
                // ran.
                log.Write("run time is " + elapsedCalTime.ToString("d\\.hh\\:mm\\:ss"));

                log.Write("min temperature " + minTemp);
                log.Write("max temperature " + maxTemp);
                log.Write("temperature variation," + Math.Abs(maxTemp - minTemp).ToString("#0.#"));

                log.Write("min line frequency " + minLineFrequency);
                log.Write("max line frequency " + maxLineFrequency);
                log.Write("line frequency variation," + Math.Abs(maxLineFrequency - minLineFrequency).ToString("#0.##"));

                log.Write("no of delayed waits was " + noOfDelayedWaits);

                // Both instruments are reset, unlocked and returned to local control on every exit
                // path.
                Command(SRC, "RESET");
                Command(SRC, "LOCK OFF");
                Command(SRC, "LOCAL");

                Command(DMM, "RESET");
                Command(DMM, "LOCK OFF");
                Command(DMM, "LOCAL");

                visa32.viClose(DMM);
                visa32.viClose(RM);

                log.Write("*** Connection closed ***");
            }
        }

        /// <summary>
        /// Runs the fixed performance table for one function, skipping tests at the resolution not
        /// selected, then logs a summary.
        /// </summary>
        private static void RunPerformanceCheck(CalType calType)
        {
            Test afterTest;

            // The list is created once and kept, so after the DCI call it also holds the DCV
            // results and the logged summary covers both.
            performanceResults = performanceResults ?? new Tests();

            foreach (Test test in calType == CalType.DCV ? dcvPerformanceTests : dciPerformanceTests)
            {
                // Filtering here keeps tests at the unselected resolution out of the run.
                if (userParameters.RESOLUTION == Resolution.BOTH || test.resolution == userParameters.RESOLUTION) // second part to avoid unnecessary meter resets
                {
                    afterTest = TestSingleValue(test); // meter already set up with correct range, nplc

                    log.Write(afterTest.ToLongString());

                   // then add to list

                    performanceResults.Add(afterTest);

                    // The whole CSV is written again after every test, so a run that stops early
                    // still leaves its results on disk.
                    WriteResults(calType);
                }
            }

            performanceSummary thisResults = FigurePerformanceSummary(performanceResults);

            log.Write("");
            log.Write("*** results ***\n");
            log.Write(userParameters.TITLE);
            log.Write(thisResults.ToDelimitedString(' '));
        }

        /// <summary>
        /// Steps the source through its calibration points, reads each with the meter and sends the
        /// reading back with "CAL VALUE". Points 1 to 47 are voltage; when both types are
        /// calibrated, points 48 to 71 are current after the user moves the cable. Any non-zero
        /// source error ends the calibration at that point.
        /// </summary>
        private static void RunCalibration(CalType calType)
        {
            calibrationResults = new Tests();

            // Calibration always runs with the source at high resolution.
            Command(SRC, "DCRES " + Resolution.HIGH);

            if (calType == CalType.BOTH)
                WaitForUser(CalType.DCV);

            const int MAXCALPOINTS = 47;

            // 47 points for DCV alone and 71 otherwise; MakeLogicalUIDefaults rejects DCI alone,
            // so "otherwise" means BOTH.
            int lastCalPoint = userParameters.CALTYPE == CalType.DCV ? MAXCALPOINTS : 71;

            for (int i = 1; i <= lastCalPoint; i++)
            {
                Test calTest = new Test();

                // for DCI tests & cal, points 1-47 are voltage port and 48-71 the current port

                calTest.calType = i <= MAXCALPOINTS ? CalType.DCV : CalType.DCI;

                // Point 45 is read on the meter's fixed 100 range, recorded in calTest.range;
                // every other point uses autorange.
                if (i == 45)
                {
                    Command(DMM, "RANGE 100");
                    calTest.range = 100;

                }
                else
                    Command(DMM, "RANGE AUTO");

                // Before the first point the meter is set to DCV and the source is put into
                // calibration mode, with "CAL VOLTS 3245" for DCV alone and "CAL 3245" for BOTH.
                if (i == 1)
                {
                    Command(DMM, "DCV"); // required switching relay in and out because of settings needed for i = 45
                    Thread.Sleep(userParameters.SETTLETIMEINMS);

                    Command(SRC, userParameters.CALTYPE == CalType.DCV ? "CAL VOLTS 3245" : "CAL 3245");
                    Thread.Sleep(userParameters.SETTLETIMEINMS);

                }

                Thread.Sleep(userParameters.SETTLETIMEINMS);

                // One reading per trigger; the "TRIG AUTO" query then waits NplcInMS before each
                // read attempt.
                Command(DMM, "NRDGS 1,LINE", false);

               calTest.result = double.Parse(Query(DMM, "TRIG AUTO", false, NplcInMS)); // read as fast as poss!

                calTest.errorCode = int.Parse(Query(SRC, "ERR?", false));

                Command(DMM, "TRIG HOLD", false);

                log.Write("reading " + i + " is " + calTest.result);

                calibrationResults.Add(calTest);

                WriteResults(calType);


                // The measured value is sent only after it has been logged and written to the CSV.
                Command(SRC, "CAL VALUE " + calTest.result);   // this is the value the DMM has read

                // The extra 5 s wait comes only at the last point, before the final error check.
                if (i == lastCalPoint) // only after last one
                {
                    log.Write("waiting for cal data to be saved...");

                    Thread.Sleep(5000);
                }


                // A non-zero code throws a plain Exception, which Calibrate's general handler
                // catches, ending the remaining stages.
                int errorCode = int.Parse(Query(SRC, "ERR?", false));
             
                if (errorCode != 0)
                    throw new Exception("Calibration error " + errorCode + " on item " + i + " test " + calTest);
 
                // After the last voltage point of a BOTH run the meter is switched to current and
                // the user must move the cable before point 48.
                if (userParameters.CALTYPE == CalType.BOTH && i == MAXCALPOINTS)
                {
                    Command(DMM, "DCI");

                    WaitForUser(CalType.DCI);
                }
            }

            WriteResults(calType);

            log.Write("*** channel " + userParameters.CHANNEL + "/" + userParameters.CALTYPE + " is calibrated ***");
        }

        /// <summary>
        /// Waits the settle time, then beeps the source every 2 s until Esc is pressed; any other
        /// key is read and ignored, and beeping resumes.
        /// </summary>
        private static void WaitForUser(CalType changeTo)
        {
            Thread.Sleep(userParameters.SETTLETIMEINMS);

            log.Write("*** Please switch cable to 3458A " + changeTo + " terminals and then hit ESC ***");

            ConsoleKeyInfo thisKey;

            do
            {
                while (Console.KeyAvailable == false)
                {
                    Command(SRC, "BEEP ONCE");

                    Thread.Sleep(2000);
                }

                thisKey = Console.ReadKey(true);

            } while (thisKey.Key != ConsoleKey.Escape);
        }

        /// <summary>
        /// Builds a sweep over decades and appends its results to the caller's list. DCV runs from
        /// 1e-6 to 10: zero, then plus and minus 1, 2 and 5 of each decade, with only plus and
        /// minus 10 at the top, which gives 45 tests. DCI runs from 1e-10 to 0.1 in the same way,
        /// which gives 57 tests.
        /// </summary>
        private static void RunDetailedCheck(ref Tests theseResults, CalType calType)
        {
            int minExponent;
            int maxExponent;

            if (calType == CalType.DCV)
            {
                 minExponent = -6;
                 maxExponent = 1;
            }
            else
            {
                minExponent = -10;
                maxExponent = -1;
            }
            
            Tests testList = new Tests();

            // The zero target comes first, so testList numbers start at 1 with zero.
            testList.Add(new Test(calType, 0));

            for (int exponent = minExponent; exponent <= maxExponent; exponent++ )
            {
                double value = Math.Pow(10, exponent);

                testList.Add(new Test(calType, value));
                testList.Add(new Test(calType, -value));

                // The top decade adds only plus and minus its power of ten, keeping the sweep
                // within ErrorBounds' maxima of 10.25 V and 0.1 A, so TargetError inside Tests.Add
                // does not throw.
                if (exponent < maxExponent )
                {
                    testList.Add(new Test(calType, value * 2));
                    testList.Add(new Test(calType, -value * 2));

                    testList.Add(new Test(calType, value * 5));
                    testList.Add(new Test(calType, -value * 5));
                }
            }

            // Every test here has range 0, so TestSingleValue leaves the source on autorange;
            // Tests.Add has already filled in accuracy, and theseResults.Add numbers each test
            // again by its place in the accumulated list.
            foreach (Test thisTest in testList)
            {
                Test afterTest = TestSingleValue(thisTest);

                log.Write(afterTest.ToLongString());

                // then add to list

                theseResults.Add(afterTest);

                WriteResults(calType);
       
            }

            performanceSummary thisResults = FigurePerformanceSummary(theseResults);

            log.Write("");
            log.Write("*** results ***\n");
            log.Write(userParameters.TITLE);
            log.Write(thisResults.ToDelimitedString(' '));
        }

    /// <summary>
    /// Sets the source to the test's function, value and resolution, and to a fixed range when the
    /// test has one, then takes one triggered meter reading and reads the source's error code. The
    /// order matters: the source is put back on autorange before APPLY so that an earlier fixed
    /// range does not carry over.
    /// </summary>
    private static Test TestSingleValue(Test thisTest)
        {
            Command(SRC, "RANGE AUTO",false);

            // The enum name is the command word, so CalType.DCV sends "APPLY DCV ...".
            Command(SRC, "APPLY " + thisTest.calType + " " + string.Format("{0:##0.############E+00}", thisTest.targetValue));

            Command(SRC, "DCRES " + thisTest.resolution);

            // The meter function is the same enum name, "DCV" or "DCI".
            Command(DMM, thisTest.calType.ToString(),false);

            if (thisTest.range != 0)
            {
                Command(SRC, "RANGE " + string.Format("{0:##0.########}", thisTest.range));

                double actualRange = QueryAsDouble(SRC, "RANGE?",false);

                // The read-back range must equal the requested one exactly as a double, otherwise
                // the test is aborted.
                if (actualRange != thisTest.range)
                    throw new AnagramException("Unable to set range to " + string.Format("{0:##0.########}", thisTest.range));
            }

            Thread.Sleep(userParameters.SETTLETIMEINMS);

            Command(DMM, "NRDGS 1,LINE", false); 

            // Test is a struct, so this is a copy and the caller's test keeps result 0.
            Test afterTest = thisTest;

            // If Query gives up with an empty reply, double.Parse throws and the current stage
            // ends in Calibrate's handler.
            afterTest.result = double.Parse(Query(DMM, "TRIG AUTO",false, NplcInMS));

            Command(DMM, "TRIG HOLD", false);

            afterTest.errorCode = int.Parse(Query(SRC, "ERR?",false));

            return afterTest;
        }

        /// <summary>
        /// Stores the absolute value of the meter's "TEMP?" reply and updates the run's extremes;
        /// WriteResults calls it after every point.
        /// </summary>
        private static void ReadTemperature(int device)
        {
            temperature = QueryAsDouble(device, "TEMP?", false);

            temperature = Math.Abs(temperature);

            if (temperature > maxTemp)
                maxTemp = temperature;

            if (temperature < minTemp)
                minTemp = temperature;
        }

        /// <summary>
        /// Same pattern for "LINE?"; a failed read stores 0 and pulls minLineFrequency down to 0.
        /// </summary>
        private static void ReadLineFrequency(int device)
        {
            lineFrequency = QueryAsDouble(device, "LINE?", false);

            if (lineFrequency > maxLineFrequency)
                maxLineFrequency = lineFrequency;

            if (lineFrequency < minLineFrequency)
                minLineFrequency = lineFrequency;
        }

        /// <summary>
        /// Returns a default summary for a null or empty list; otherwise counts tests, passes and
        /// non-zero error codes per resolution and averages headroom.
        /// </summary>
        private static performanceSummary FigurePerformanceSummary(Tests theseResults)
        {
            performanceSummary summary = new performanceSummary();

            if (theseResults == null || theseResults.Count() == 0)
                return summary;

            summary.noOfHighResTests = theseResults.Count(element => element.resolution == Program.Resolution.HIGH);
            summary.noOfLowResTests = theseResults.Count(element => element.resolution == Program.Resolution.LOW);

            summary.noOfHighResPasses = theseResults.Count(element => element.resolution == Program.Resolution.HIGH && element.IsWithinRange());
            summary.noOfLowResPasses = theseResults.Count(element => element.resolution == Program.Resolution.LOW && element.IsWithinRange());

            summary.noOfErrors = theseResults.Count(element => element.errorCode > 0);

            // Integer arithmetic truncates: 44 passes out of 45 gives 4400 / 45 = 97.
            summary.percentHighResPasses = summary.noOfHighResTests == 0 ? 0 : summary.noOfHighResPasses * 100 / summary.noOfHighResTests;
            summary.percentLowResPasses = summary.noOfLowResTests == 0 ? 0 : summary.noOfLowResPasses * 100 / summary.noOfLowResTests;

            // A pass flag stays null when no tests ran at that resolution, which ToDelimitedString
            // prints as "N/A".
            if (summary.noOfHighResTests > 0)
                summary.passedHighResTests = summary.noOfHighResPasses == summary.noOfHighResTests;

            if (summary.noOfLowResTests > 0)
                summary.passedLowResTests = summary.noOfLowResPasses == summary.noOfLowResTests;

            // All tests pass only if every resolution that has tests passed completely; with no
            // tests at either resolution it stays false.
            if ((!summary.passedLowResTests.HasValue && summary.passedHighResTests == true) ||
                 (summary.passedLowResTests == true && !summary.passedHighResTests.HasValue) ||
                 (summary.passedLowResTests == true && summary.passedHighResTests == true))
            {
                summary.passedAllTests = true;
            }

            // Mean of Headroom times 100 for each resolution, and over all tests regardless of
            // resolution.
            summary.percentHighResHeadroom = summary.noOfHighResTests > 0 ? theseResults.Where(element => element.resolution == Program.Resolution.HIGH).Average(element => element.Headroom()) * 100 : 0;
            summary.percentLowResHeadroom = summary.noOfLowResTests > 0 ? theseResults.Where(element => element.resolution == Program.Resolution.LOW).Average(element => element.Headroom()) * 100 : 0;
            summary.percentAllHeadroom = theseResults.Average(element => element.Headroom()) * 100;

            return summary;
        }

        /// <summary>
        /// Totals for one result list; null pass flags mean no tests at that resolution.
        /// </summary>
        struct performanceSummary
        {
            public int noOfHighResTests;
            public int noOfLowResTests;
            public int noOfHighResPasses;
            public int noOfLowResPasses;
            public int percentHighResPasses;
            public int percentLowResPasses;
            public int noOfErrors;
            public bool? passedHighResTests;
            public bool? passedLowResTests;
            public bool passedAllTests;
            public double percentHighResHeadroom;
            public double percentLowResHeadroom;
            public double percentAllHeadroom;

            /// <summary>
            /// Each item goes on its own line as title, delimiter, value, delimiter; the same text
            /// goes to the console with spaces and to the CSV with commas.
            /// </summary>
            public string ToDelimitedString(char delimiter)
            {
                StringBuilder sb = new StringBuilder();

                AddSubString(sb, delimiter, "# high res tests", "{0:##0}", noOfHighResTests);
                AddSubString(sb, delimiter, "# low res tests", "{0:##0}", noOfLowResTests);

                AddSubString(sb, delimiter, "# high res passes", "{0:##0}", noOfHighResPasses);
                AddSubString(sb, delimiter, "# low res passes", "{0:##0}", noOfLowResPasses);

                AddSubString(sb, delimiter, "# errors", "{0:##0}", noOfErrors);

                AddSubString(sb, delimiter, "% high res tests", "{0:##0}", percentHighResPasses );
                AddSubString(sb, delimiter, "% low res tests", "{0:##0}", percentLowResPasses);

                AddSubString(sb, delimiter, "passed high res tests?", passedHighResTests);
                AddSubString(sb, delimiter, "passed low res tests?", passedLowResTests);
                AddSubString(sb, delimiter, "passed all tests?", passedAllTests);

                // Headroom for a resolution shows "N/A" when it has no tests; the all-tests
                // headroom is always printed.
                AddSubString(sb, delimiter, "% high res headroom", "{0:##0.#}", percentHighResHeadroom, passedHighResTests);
                AddSubString(sb, delimiter, "% low res headroom", "{0:##0.#}", percentLowResHeadroom, passedLowResTests);
                AddSubString(sb, delimiter, "% all headroom", "{0:##0.#}", percentAllHeadroom, true);

                return sb.ToString();
            }

            private void AddSubString(StringBuilder thisString, char delimiter, string title, string format, int thisValue)
            {
                thisString.Append(title);
                thisString.Append(delimiter);
                thisString.Append(String.Format(format, thisValue));
                thisString.Append(delimiter + "\n");
            }


            private void AddSubString(StringBuilder thisString, char delimiter, string title, bool? thisValue)
            {
                thisString.Append(title);
                thisString.Append(delimiter);
                thisString.Append(!thisValue.HasValue ? "N/A" : thisValue.ToString());
                thisString.Append(delimiter + "\n");
            }

            private void AddSubString(StringBuilder thisString, char delimiter, string title, string format, double thisValue, bool? modifier)
            {
                thisString.Append(title);
                thisString.Append(delimiter);
                thisString.Append(!modifier.HasValue ? "N/A" : string.Format(format, thisValue));
                thisString.Append(delimiter + "\n");
            }
        }

        /// <summary>
        /// Writes a complete snapshot of the run to a new CSV whose name carries the current
        /// second; calls within the same second append to the same file. It also refreshes the
        /// elapsed time, temperature and line frequency, so these track the whole run.
        /// </summary>
        private static void WriteResults(CalType calType)
        {
            calEndTime = DateTime.Now;
            elapsedCalTime = calEndTime - calStartTime;

            ReadTemperature(DMM);
            ReadLineFrequency(DMM);

            StreamWriter resultsFile = utils.CreateCSVFile(userParameters.TITLE);

            resultsFile.WriteLine(userParameters.TITLE);
            resultsFile.WriteLine("channel," + userParameters.CHANNEL);
            resultsFile.WriteLine("cal type," + userParameters.CALTYPE);

            resultsFile.WriteLine("actual run time," + elapsedCalTime.ToString("d\\.hh\\:mm\\:ss"));

            resultsFile.WriteLine("min temperature," + minTemp);
            resultsFile.WriteLine("max temperature," + maxTemp);
            resultsFile.WriteLine("temperature variation," + Math.Abs(maxTemp - minTemp));

            resultsFile.WriteLine("min line frequency," + minLineFrequency);
            resultsFile.WriteLine("max line frequency," + maxLineFrequency);
            resultsFile.WriteLine("line frequency variation," + Math.Abs(maxLineFrequency - minLineFrequency));
            resultsFile.WriteLine("auto zero," + userParameters.AUTOZERO);

            // Sections follow stage order, and lists still null are skipped.
            WriteDetailedResults(resultsFile, performanceResults, "performance results", calType);
            WriteDetailedResults(resultsFile, preCalibrationResults, "pre calibration results", calType);

            WriteCalResults(resultsFile, calibrationResults, "calibration results");

            WriteDetailedResults(resultsFile, postCalibrationResults, "post calibration results", calType);

            // Close already releases the file; Dispose after it has no further effect.
            resultsFile.Close();
            resultsFile.Dispose();

            log.Write(userParameters.TITLE + " written");
        }

        /// <summary>
        /// Writes the summary, a heading and one row per test; with ADDITIONALSORTEDOP it adds a
        /// second copy sorted by type, resolution and target. The section title uses the calType
        /// argument even when the list also holds the other type.
        /// </summary>
        private static void WriteDetailedResults(StreamWriter file, Tests theseResults, string title, CalType calType)
        {
            if (theseResults != null)
            {
                performanceSummary summary = FigurePerformanceSummary(theseResults);

                file.WriteLine("");
                file.WriteLine(title + " " + calType);
                file.WriteLine(summary.ToDelimitedString(','));
                file.WriteLine(Test.ToDelimitedHeading(',', calType));

                foreach (Test thisTest in theseResults)
                    file.WriteLine(thisTest.ToDelimitedString());

                if (userParameters.ADDITIONALSORTEDOP)
                {
                    // The list constructor bypasses Tests.Add, so sorted rows keep their original
                    // test numbers; enum values put DCV before DCI and LOW before HIGH.
                    Tests sortedResults = new Tests(theseResults.OrderBy(element => element.calType).ThenBy(element => element.resolution).ThenBy(element => element.targetValue).ToList());

                    file.WriteLine("");
                    file.WriteLine(title + " " + calType + " (sorted by target value)");
                    file.WriteLine(Test.ToDelimitedHeading(',', calType));

                    foreach (Test thisTest in sortedResults)
                        file.WriteLine(thisTest.ToDelimitedString());
                }
            }
        }

        /// <summary>
        /// Writes one row per calibration point with number, type, range and meter reading.
        /// </summary>
        private static void WriteCalResults(StreamWriter file, Tests theseResults, string title)
        {
            if (theseResults != null)
            {
                file.WriteLine("");
                file.WriteLine(title);
                file.WriteLine(Test.ToCalHeading());

                foreach (Test thisTest in theseResults)
                    file.WriteLine(thisTest.ToCalString());
            }
        }

        /// <summary>
        /// Returns 0 when the reply is empty or not a number, since TryParse leaves the value at 0.
        /// </summary>
        private static double QueryAsDouble(int device, string query, bool shouldLog = true, int waitTimeInMS = 0)
        {
            string response = Query(device, query, shouldLog, waitTimeInMS);

            double value = 0;

            double.TryParse(response, out value);

            return value;
        }

        /// <summary>
        /// Sends the query, then reads up to ten times, sleeping waitTimeInMS before each attempt,
        /// until a non-blank reply arrives. After ten empty reads it returns an empty string.
        /// </summary>
        private static string Query(int device, string query, bool shouldLog = true, int waitTimeInMS = 0)
        {
            string response = string.Empty;

            visa32.viPrintf(device, query + "\n");

            // Queries with a wait of 5 s or more are logged before the wait as well, so a long
            // pause is visible in the log.
            if (shouldLog && waitTimeInMS >= 5000)
                log.Write((device == DMM ? "DMM" : "SRC") + " " + query);

            int retries = 10;

            while (string.IsNullOrEmpty(response) && retries > 0)
            {
                if (waitTimeInMS > 0)
                    Thread.Sleep(waitTimeInMS);

                // A fresh zeroed 100-byte buffer for each attempt, so a reply is cut at 100
                // characters and nothing from an earlier read remains.
                byte[] buffer = new byte[100];

                visa32.viScanf(device, "%t", buffer);

                response = Encoding.ASCII.GetString(buffer);

                // Trailing nulls from the unused buffer are removed first, then newlines, then
                // other whitespace.
                response = response.Trim('\0').Trim('\n').Trim();

                if (string.IsNullOrEmpty(response))
                {
                    retries--;
                    noOfDelayedWaits++;

                    // The delay message appears once, on the third empty read.
                    if (retries == 7)
                        log.Write("delay retrieving results from device");

                    if (retries == 0)
                        return response;
                }
            }

            if (shouldLog)
                log.Write((device == DMM ? "DMM" : "SRC") + " " + query + " " + response);

            return response;
        }

        /// <summary>
        /// Appends a newline to the command and sends it with no reply read.
        /// </summary>
        private static void Command(int device, string command, bool shouldLog = true)
        {
            visa32.viPrintf(device, command + "\n");

            if (shouldLog)
                log.Write((device == DMM ? "DMM" : "SRC") + " " + command + " sent");
        }

        /// <summary>
        /// The public fields are the switches, in declaration order, each described by the
        /// helpStrings entry at the same position; there are 19 of each.
        /// </summary>
        public class UserParameters : ParameterHandling
        {
            public bool HELP = false;
            public int GPIB3245 = 9;
            public int GPIB3458 = 22;
            public Channel CHANNEL = Channel.A;
            public CalType CALTYPE = CalType.DCV;
            public bool RUNSMOKETEST = true;
            public bool RUNPERFORMANCECHECK = false;
            public bool RUNPRECALCHECK = false;
            public bool RUNCALIBRATION = false;
            public bool RUNPOSTCALCHECK = false;
            public bool RUNALL = false;
            public Resolution RESOLUTION = Resolution.BOTH;
            public int NPLC = 100;
            public bool AUTOZERO = true;
            public int SETTLETIMEINMS = 1000;
            public bool DISP = true;
            /// <summary>
            /// Null here; MakeLogicalUIDefaults replaces a null or empty title with one built from
            /// the log's open time.
            /// </summary>
            public string TITLE = null;
            public bool ADDITIONALSORTEDOP = true;
            public double METERRESPONSEALLOWANCEPERCENT = 50;

            public UserParameters(ConsoleLog log) : base(log)
            {
                helpStrings = new string[]
                {
                    "(this help)",
                    "GPIB address of 3245A source",
                    "GPIB address of 3458A meter",
                    "Selected channel",
                    "Calibration type",
                    "Run basic connectivity test",
                    "Run basic performance check",
                    "Run detailed pre-cal check",
                    "Run calibration",
                    "Run detailed post-cal check",
                    "Run all checks and calibration",
                    "Selected 3245A resolution",
                    "3458A NPLC",
                    "3458A autozero",
                    "Wait time before triggering 3458A in ms",
                    "Turn (both) device displays on or off",
                    "Title for this run",
                    "Produce additional output sorted by value in CSV",
                    "Wait time slack for meter reading to complete in %"
                };
            }

            public override void ListCommands()
            {
                Program.log.Write("");
                Program.log.Write("Calibrate a 3245A using a 3458A");
                Program.log.Write("");
                Program.log.Write("Parameters:");
                Program.log.Write("");

                ListDefaultValues();

                Program.log.Write("");
                Program.log.Write("Examples:");
                Program.log.Write("   (no parameters) - runs smoke test and performance check");
                Program.log.Write("   /RUNPERFORMANCECHECK - runs performance check detailed in the calibration manual ");
                Program.log.Write("   /RUNPRECALCHECK /TITLE=\"cal channel A\" - runs pre-cal check and adds a title to the results");
                Program.log.Write("   /RUNALL - runs all checks and calibration");
                Program.log.Write("");
                Program.log.Write("Notes:");
                Program.log.Write("   The 'smoke test' checks that the source and meter are connected correctly");
                Program.log.Write("   A log file is produced in the same directory as this executable and named");
                Program.log.Write("   '3245Acalibration - [date] [time].log'");
                Program.log.Write("   Results are written out periodically as '3245Acalibration - [date] [time] [title].csv'");
                Program.log.Write("");
            }

            /// <summary>
            /// Acts on the static Program.userParameters and runs before parsed values are
            /// assigned, so it sees the fields' defaults.
            /// </summary>
            public override void MakeLogicalUIDefaults()
            {
                if (string.IsNullOrEmpty(Program.userParameters.TITLE))
                    Program.userParameters.TITLE = "3245A calibration " + Program.log.FileOpenTime.ToString("yyyy-MM-dd HH-mm-ss");

                // RUNALL only switches the stages on; it never switches any off.
                if (Program.userParameters.RUNALL)
                {
                    Program.userParameters.RUNSMOKETEST = true;
                    Program.userParameters.RUNPERFORMANCECHECK = true;
                    Program.userParameters.RUNPRECALCHECK = true;
                    Program.userParameters.RUNCALIBRATION = true;
                    Program.userParameters.RUNPOSTCALCHECK = true;
                }

                // Calibration needs the voltage points first, so a DCI-only calibration is refused
                // before any instrument is touched.
                if (Program.userParameters.RUNCALIBRATION && Program.userParameters.CALTYPE == CalType.DCI)
                    throw new AnagramException("Sorry, cannot calibrate DCI alone");
            }
        }

        /// <summary>
        /// A list of tests that numbers each test and fills in a missing accuracy from the
        /// error-bound tables as it is added.
        /// </summary>
        class Tests : List<Test>
        {
            public Tests() { }

            public Tests(List<Test> tests) : base (tests) { }

            /// <summary>
            /// This hides List.Add, so only calls through a Tests-typed reference, collection
            /// initialisers included, number and fill tests. The first test added gets number 1.
            /// </summary>
            public new void Add(Test thisTest)
            {
                thisTest.testNo = Count + 1;

                // Zero accuracy means "derive it": a DCV target of 0.3 V gets 43.48e-6 from
                // DCVErrorBounds.
                if (thisTest.targetAccuracy == 0)
                {
                    if (thisTest.calType == CalType.DCV)
                        thisTest.targetAccuracy = DCVErrorBounds.TargetError(thisTest.targetValue);
                    else
                        thisTest.targetAccuracy = DCIErrorBounds.TargetError(thisTest.targetValue);
                }

               
                base.Add(thisTest);
            }

            /// <summary>
            /// Piecewise linear DCV high-resolution limit in volts, for example 0.3 V gives (0.3 /
            /// 0.625 × 26 + 31) × 1e-6 = 43.48e-6. It throws if the result differs from
            /// DCVErrorBounds by more than 1e-12, and magnitudes above 10.25 make TargetError
            /// throw.
            /// </summary>
            public double HighResDCVSpec(double vSetting)
            {
                double absSetting = Math.Abs(vSetting);
                double spec = 0;

                if (absSetting == 0)
                    spec = 31e-6;
                else if (absSetting <= 0.625)
                    spec = ((absSetting / 0.625 * (57 - 31)) + 31) * 1e-6;
                else if (absSetting <= 1.25)
                    spec = (((absSetting - 0.625) / 0.625 * (84 - 57)) + 57) * 1e-6;
                else if (absSetting <= 5.125)
                    spec = (((absSetting - 0) / 5.125 * (375 - 180)) + 180) * 1e-6;
                else if (absSetting <= 10.25)
                    spec = (((absSetting - 5.125) / 5.125 * (570 - 375)) + 375) * 1e-6;
                else
                    spec = 0;

                var t = Math.Abs(spec - Program.DCVErrorBounds.TargetError(vSetting));

                if (t > 1e-12)
                    throw new AnagramException("target error problem");

                return spec;
            }

            public double HighResDCISpec(double vSetting)
            {
                return 0;
            }
        }

        /// <summary>
        /// One measurement: settings, allowed error, reading and source error code. Being a struct,
        /// it is copied on every assignment and on every return from a list.
        /// </summary>
        public struct Test
        {
            public int testNo;
            public CalType calType;
            public Resolution resolution;
            public double range;
            public double targetValue;
            public double targetAccuracy;
            public double targetAccuracyPPMOfRange;
            public double result;
            public int errorCode;

            /// <summary>
            /// Also stores the allowed error in parts per million of range, for example 570e-6 on
            /// the 10 V range gives 57.
            /// </summary>
            public Test(Resolution resolution, double range, double targetValue, double targetAccuracy)
            {
                testNo = 0;
                this.calType = CalType.DCV;
                this.resolution = resolution;
                this.range = range;
                this.targetValue = targetValue;
                this.targetAccuracy = targetAccuracy;
                this.targetAccuracyPPMOfRange = targetAccuracy * 1E6 / range;
                result = 0;
                errorCode = 0;
            }

            public Test(CalType calType, Resolution resolution, double range, double targetValue, double targetAccuracy)
            {
                testNo = 0;
                this.calType = calType;
                this.resolution = resolution;
                this.range = range;
                this.targetValue = targetValue;
                this.targetAccuracy = targetAccuracy;
                this.targetAccuracyPPMOfRange = targetAccuracy * 1E6 / range;
                result = 0;
                errorCode = 0;
            }

            /// <summary>
            /// Auto-range, high-resolution DCV test with zero accuracy, which Tests.Add fills in
            /// from DCVErrorBounds.
            /// </summary>
            public Test(double targetValue)
            {
                testNo = 0;
                this.calType = CalType.DCV;
                resolution = Resolution.HIGH;
                range = 0; // auto
                this.targetValue = targetValue;
                targetAccuracy = 0;
                targetAccuracyPPMOfRange = 0;
                result = 0;
                errorCode = 0;
            }

            /// <summary>
            /// Same as above for either function; RunDetailedCheck builds its sweeps with it.
            /// </summary>
            public Test(CalType calType, double targetValue)
            {
                testNo = 0;
                this.calType = calType;
                resolution = Resolution.HIGH;
                range = 0; // auto
                this.targetValue = targetValue;
                targetAccuracy = 0;
                targetAccuracyPPMOfRange = 0;
                result = 0;
                errorCode = 0;
            }

            public bool IsWithinRange(double thisReading)
            {
                // Strictly less than: an error exactly equal to the allowance fails.
                return Math.Abs(targetValue - thisReading) < targetAccuracy;
            }

            public bool IsWithinRange()
            {
                return AbsError() < targetAccuracy;
            }

            public double ErrorPPMOfRange()
            {
                return AbsError() * 1E6 / range;
            }

            public double Error()
            {
                return result - targetValue;
            }

            public double AbsError()
            {
                return Math.Abs(Error());
            }

            /// <summary>
            /// Fraction of the allowance left unused: an allowance of 84e-6 with an error of 21e-6
            /// gives 0.75. It goes negative once the test fails.
            /// </summary>
            public double Headroom()
            {
                return 1 - AbsError() / targetAccuracy;
            }

            /// <summary>
            /// Accuracy is shown in microvolts for DCV and in nanoamps otherwise; a range of 0
            /// shows as "auto".
            /// </summary>
            public override string ToString()
            {
                string unit;
                unit = calType == CalType.DCV ? "V" : "A";

                StringBuilder sb = new StringBuilder();

                sb.Append(calType + " ");

                sb.Append("range " + resolution + "/" + (range == 0 ? "auto" : string.Format("{0:0.##E+00}", range)) + unit + "/");

                sb.Append("target " + string.Format("{0:0.##E+00}", targetValue) + unit + " ");
                sb.Append("result " + string.Format("{0:0.######E+00}", result) + unit + " ");

                if (calType == CalType.DCV)
                    sb.Append("target accuracy " + string.Format("{0:0.##}", targetAccuracy * 1E6) + "uV");
                else
                    sb.Append("target accuracy " + string.Format("{0:0.##}", targetAccuracy * 1E9) + "nA");
                
                return sb.ToString();
            }

            public string ToLongString()
            {
                StringBuilder sb = new StringBuilder();


                sb.Append(ToString());

                sb.Append(" is in range " + IsWithinRange(result).ToString().ToUpper());

                if (calType == CalType.DCV)
                    sb.Append(" error " + string.Format("{0:0.##}", Error() * 1E6) + "uV");
                else
                    sb.Append(" error " + string.Format("{0:0.##}", Error() * 1E9) + "nA");

                return sb.ToString();
            }

            /// <summary>
            /// Column order must match ToDelimitedString; the units label depends only on calType.
            /// </summary>
            public static string ToDelimitedHeading(char delimiter, CalType calType)
            {
                string units = string.Empty;

                switch(calType)
                {
                    case CalType.DCV:
                        units = "(V)";
                        break;

                    case CalType.DCI:
                        units = "(I)";
                        break;

                    case CalType.BOTH:
                        units = "(V/I)";
                        break;
                }

                StringBuilder sb = new StringBuilder();

                sb.Append("cal type");
                sb.Append(delimiter);
                sb.Append("test #");
                sb.Append(delimiter);
                sb.Append("resolution");
                sb.Append(delimiter);
                sb.Append("range");
                sb.Append(delimiter);
                sb.Append("targetValue");
                sb.Append(delimiter);
                sb.Append("target accuracy " + units);
                sb.Append(delimiter);
                sb.Append("result");
                sb.Append(delimiter);
                sb.Append("error code");
                sb.Append(delimiter);
                sb.Append("error " + units);
                sb.Append(delimiter);
                sb.Append("is within range");
                sb.Append(delimiter);
                sb.Append("headroom (%)");

                return sb.ToString();
            }


            /// <summary>
            /// Always comma-separated whatever delimiter the heading used; the reading is written
            /// unformatted, and headroom as a whole percentage.
            /// </summary>
            public string ToDelimitedString()
            {
                StringBuilder sb = new StringBuilder();

                sb.Append(calType.ToString());
                sb.Append(",");
                sb.Append(testNo);
                sb.Append(",");
                sb.Append(resolution);
                sb.Append(",");

                if (range == 0)
                    sb.Append("auto");
                else
                    sb.Append(String.Format("{0:0.######E+00}", range));

                sb.Append(",");

                sb.Append(String.Format("{0:0.######E+00}", targetValue));
                sb.Append(",");
                sb.Append(String.Format("{0:0.######E+00}", targetAccuracy));

                sb.Append(",");
                sb.Append(result);

                sb.Append(",");
                sb.Append(errorCode);

                sb.Append(",");
                sb.Append(String.Format("{0:0.######E+00}", Error()));

                sb.Append(",");
                sb.Append(IsWithinRange(result));

                sb.Append(",");
                sb.Append(String.Format("{0:#0}", Headroom() * 100));

                return sb.ToString();
            }


            public static string ToCalHeading()
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("value #");
                sb.Append(",");
                sb.Append("type");
                sb.Append(",");
                sb.Append("range");
                sb.Append(",");
                sb.Append("targetValue");

                return sb.ToString();
            }

            /// <summary>
            /// Fields follow ToCalHeading's columns; the last column holds the meter reading.
            /// </summary>
            public string ToCalString()
            {
                StringBuilder sb = new StringBuilder();

                sb.Append(testNo);
                sb.Append(",");

                sb.Append(calType);
                sb.Append(",");

                sb.Append(String.Format("{0:0.###############}", range)); 

                sb.Append(",");

                sb.Append(result);

                return sb.ToString();
            }
        }

        public enum CalType
        {
            DCV = 1,
            DCI = 2,
            BOTH = 3
        }

        public enum Channel
        {
            A = 0,
            B = 1
        }

        /// <summary>
        /// The numeric values set the sort order in WriteDetailedResults, so LOW rows come before
        /// HIGH.
        /// </summary>
        public enum Resolution
        
            {
            LOW = 1,
            HIGH = 2,
            BOTH = 3
        }

        /// <summary>
        /// Error-bound rows sorted by range plus value, with per-function tables of range sizes and
        /// the largest magnitude each range accepts.
        /// </summary>
        public class ErrorBounds : SortedList<double, ErrorBound>
        {
            CalType calType;
            double[] range;
            double[] max;

            public ErrorBounds(CalType calType)
            {
                this.calType = calType;

                // DCV has two ranges, 1 and 10, which accept up to 1.25 and 10.25; each current
                // range accepts up to its own size.
                if (calType == CalType.DCV)
                {
                    range = new double[2];
                    max = new double[2];

                    range[0] = 1;
                    range[1] = 10; 

                    max[0] = 1.25;
                    max[1] = 10.25;
                }
                else
                {
                    range = new double[4];
                    max = new double[4];

                    range[0] = 0.0001;
                    range[1] = 0.001;
                    range[2] = 0.01;
                    range[3] = 0.1;

                    max[0] = 0.0001;
                    max[1] = 0.001;
                    max[2] = 0.01;
                    max[3] = 0.1;
                }
            }

            /// <summary>
            /// Keys are range plus value, so rows of one range sort together below those of the
            /// next larger range; two rows with the same sum make SortedList throw.
            /// </summary>
            public void Add(ErrorBound errorBound)
            {
                base.Add(errorBound.range + errorBound.value, errorBound);
            }

            /// <summary>
            /// Maps a magnitude to its range, then interpolates between the rows on either side.
            /// For 2 V the key is 10 + 2 = 12; the rows keyed 10 and 15.125 give 180e-6 + 2 / 5.125
            /// × 195e-6 ≈ 256e-6.
            /// </summary>
            public double TargetError(double value)
            {
                double targetError = 0;

                value = Math.Abs(value);

                double key = value;

                // Chooses the first range whose maximum covers the magnitude; anything above the
                // last maximum throws.
                for (int l = 0; l < range.Count(); l++)
                {
                    if (value <= max[l])
                    {
                        key += range[l];

                        break;
                    }
                    else
                        if (l == range.Count() - 1)
                            throw new AnagramException(calType + " value " + value + " out of range");
                }

                // Rows at or just below the key and just above it; the upper row may belong to the
                // next range, whose value 0 only matters when value equals lower.value.
                var lower = this.LastOrDefault(x => x.Key <= key).Value;
                var upper = this.FirstOrDefault(x => x.Key > key).Value;

                // Fails when nothing lies below the key, or when the key is past the last row and
                // value exceeds that row's value.
                if (lower == null || (upper == null && value > lower.value))
                    throw new AnagramException("Couldn't locate target error for value " + value);

                // At the top row of the last range there is nothing to interpolate towards, so
                // 10.25 V gets exactly 570e-6.
                if (upper == null)
                    targetError = lower.error;
                else
                    targetError = lower.error + ((value - lower.value) / (upper.value - lower.value)) * (upper.error - lower.error);

                return targetError;
            }
        }

        /// <summary>
        /// One table row: range, target magnitude and allowed error.
        /// </summary>
        public class ErrorBound
        {
            public double range;
            public double value;
            public double error;

            public ErrorBound(double range, double value, double error)
            {
                this.range = range;
                this.value = value;
                this.error = error;
            }
        }



        /// <summary>
        /// 47 DCV targets, the same count as MAXCALPOINTS, each built with the auto-range
        /// constructor, so Tests.Add numbers them and takes their accuracy from DCVErrorBounds
        /// while statics are initialised. Every magnitude stays within 10.25, so TargetError does
        /// not throw during that initialisation.
        /// </summary>
        static Tests calibrationTests = new Tests()
        {

           new Test(9.5),
           new Test(-9.55612),

           new Test(-9.0727),
           new Test(9.1109), 

           new Test(0.003857),
           new Test(0.006429), 
           new Test(0.009027),
           new Test(0.003856), 


           new Test(9.11371),
           new Test(-9.06988), 

           new Test(1.130233),
           new Test(-1.124515),


           new Test(8.69571),
           new Test(-8.98757),

           new Test(8.87979),
           new Test(1.52712),


           new Test(4.34966),
           new Test(-4.50022),

           new Test(2.1681),
           new Test(-2.24777),

           new Test(1.074346),
           new Test(-1.118369),

           new Test(0.53293),
           new Test(-0.559357),

           new Test(0.260405),
           new Test(-0.277966),

           new Test(0.128434),
           new Test(-0.141705),

           new Test(7.877),
           new Test(8.3356),

           new Test(-7.8365),
           new Test(-8.12451),

           new Test(3.93995),
           new Test(-3.9241),

           new Test(1.96365),
           new Test(-1.9603), 

           new Test(0.972845),
           new Test(-0.975624),

           new Test(0.482371),
           new Test(-0.48824),

           new Test(0.23549),
           new Test(-0.24291),

           new Test(0.11594),
           new Test(-0.124109),

           new Test(0.10022),
           new Test(9.98835 ),
           new Test(-10.03865)
        };
    }
}
