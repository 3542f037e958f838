using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using QuavaVex.Models;
using QuavaVex.Util;
using Newtonsoft.Json.Linq;
using NLog;

namespace QuavaVex
{
    public class AbTest
    {
        private static Logger _logger = LogManager.GetLogger("ABtest");

        private struct ABTestCase
        {
            public int Percentage { get; set; }
            public string Value { get; set; }
        }

        public string Name { get; set; }
        public DateTime StartDate { get; set; } = DateTime.MinValue;
        public DateTime Expiration { get; set; } = DateTime.MaxValue;
        public string DefaultPrimaryValue { get; set; }
        public bool UseRegistryPref { get; set; }
        public bool InstallWideTest { get; set; }
        public bool IncludeAllCobrands { get; set; }
        private List<ABTestCase> _abTestCases = new List<ABTestCase>();
        private long _targetPercentage = -1;

        public AbTest(string name)
        {
            this.Name = name;
        }

        public void AddTestCase(long inputPercentage, string inputValue)
        {
            AddTestCase((int)inputPercentage, inputValue);
        }

        public void AddTestCase(int inputPercentage, string inputValue)
        {
            ABTestCase thisCase = new ABTestCase();
            thisCase.Percentage = inputPercentage;
            thisCase.Value = inputValue;
            _abTestCases.Add(thisCase);
        }

        public string GetValue()
        {
            var result = this.DefaultPrimaryValue;
            Init();

            // if we are before the start time, or we haven't hit our primary goal  or we 
            // are in a different cobrand than we studied.
            if (DateTime.UtcNow < StartDate || this._targetPercentage >= 100 || 
                (UpdateHandler.Cobrand != "" && !IncludeAllCobrands))
            {
                //bail early with default value
                return result;
            }
            
            // Ok we should be using a test case...
            int percentageSum = 0;
            foreach (ABTestCase thisCase in _abTestCases)
            {
                percentageSum += thisCase.Percentage;
                if (percentageSum > _targetPercentage)
                {
                    result = thisCase.Value;
                    break;
                }
            }

            return result;
        }

        private void Init()
        {
            ABTestCleanup();

            // There are three possible pathways to take here.
            if (_targetPercentage == -1)
            {
                // #1  We know we have expired. 
                // If we have expired, we definitely need to set this to 100, so that the value is not ab tested..
                // if we have expired, we should still clean up any data that might be there in the way of stored
                // values.
				string registryKeyName = "ABTest." + Name;
                if (DateTime.UtcNow > Expiration)
                {
                    _targetPercentage = 100;
                    if (UseRegistryPref)
                    {
                        registryKeyName.DeleteRegistryKey();
                    }
                    else
                    {
						PrefCache.Instance.DeletePref(registryKeyName, InstallWideTest);
                    }
                }
                else
                {
                    // #2 We don't know if we have been randomized yet, and don't know it we have saved ourselves
                    // to the registry. Lets grab that and see what we get.  .. if we get nothing,
                    // then we have to randomize ourselves, and write that out to the registry.  If we do get something
                    _targetPercentage = UseRegistryPref ? registryKeyName.GetRegistryInt(-1) : PrefCache.Instance.GetPref(registryKeyName, -1L, InstallWideTest);
                    //#3
                    if (_targetPercentage == -1)
                    {
                        // We are still expecting a value.
                        Random rand = new Random();
                        _targetPercentage = rand.Next(0, 100);
                        if (UseRegistryPref)
                        {
                            registryKeyName.SetRegistryInt((int)_targetPercentage);
                        }
                        else
                        {
							PrefCache.Instance.SetPref(registryKeyName, _targetPercentage, InstallWideTest);
                        }
                    }
                }
            }
        }

        private void ABTestCleanup()
        {
            // We should remove these old tests after they time out..
            if(!UseRegistryPref)
            {
                PrefCache.Instance.DeletePref("ABTest.30SecondAbTest", InstallWideTest);
                PrefCache.Instance.DeletePref("ABTest.15SecondAbTest", InstallWideTest);
            }
        }

        public static void ClearAbTests()
        {
            _20SecondAdAbTest = null;
            _showMailListHeaderAdTest = null;
        }

        private static AbTest _20SecondAdAbTest = null;
        private static AbTest _showMailListHeaderAdTest = null;

        public static AbTest Get20SecondAdAbTest()
        {
            if(null == _20SecondAdAbTest)
            {
                _20SecondAdAbTest = new AbTest("20SecondAbTest");
                _20SecondAdAbTest.DefaultPrimaryValue = "30000";
                _20SecondAdAbTest.AddTestCase(10, "20000");
                _20SecondAdAbTest.Expiration = new DateTime(2019, 3, 29);
                _20SecondAdAbTest.StartDate  = new DateTime(2019, 3, 15);
            }
            return _20SecondAdAbTest;
        }

        public static AbTest GetShowMailListHeaderAdTest()
        {
            if (null == _showMailListHeaderAdTest)
            {
                _showMailListHeaderAdTest = new AbTest("MailListHeaderAdTest");
                _showMailListHeaderAdTest.DefaultPrimaryValue = "false";
                _showMailListHeaderAdTest.AddTestCase(10, "true");
                _showMailListHeaderAdTest.Expiration = new DateTime(2019, 7, 11);
                _showMailListHeaderAdTest.StartDate = new DateTime(2019, 5, 20);
            }
            return _showMailListHeaderAdTest;
        }

    }
}
