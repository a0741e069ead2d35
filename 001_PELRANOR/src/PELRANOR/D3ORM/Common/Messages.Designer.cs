namespace PELRANOR.D3ORM.Common {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Messages {
        
        private static System.Resources.ResourceManager resourceMan;
        
        private static System.Globalization.CultureInfo resourceCulture;
        
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Messages() {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager Resources {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("PELRANOR.D3ORM.Common.Messages", typeof(Messages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        internal static string MessageOne {
            get {
                return Resources.GetString(StringResources.GetString(15231), resourceCulture);
            }
        }
        
        internal static string MessageTwo {
            get {
                return Resources.GetString(StringResources.GetString(14907), resourceCulture);
            }
        }
        
        internal static string MessageThree {
            get {
                return Resources.GetString(StringResources.GetString(14892), resourceCulture);
            }
        }
        
        internal static string MessageFour {
            get {
                return Resources.GetString(StringResources.GetString(15070), resourceCulture);
            }
        }
        
        internal static string MessageFive {
            get {
                return Resources.GetString(StringResources.GetString(15053), resourceCulture);
            }
        }
        
        internal static string MessageSix {
            get {
                return Resources.GetString(StringResources.GetString(15046), resourceCulture);
            }
        }
        
        internal static string MessageSeven {
            get {
                return Resources.GetString(StringResources.GetString(15094), resourceCulture);
            }
        }
        
        internal static string MessageEight {
            get {
                return Resources.GetString(StringResources.GetString(15079), resourceCulture);
            }
        }
        
        internal static string MessageNine {
            get {
                return Resources.GetString(StringResources.GetString(15000), resourceCulture);
            }
        }
        
        internal static string MessageTen {
            get {
                return Resources.GetString(StringResources.GetString(14989), resourceCulture);
            }
        }
        
        internal static string MessageEleven {
            get {
                return Resources.GetString(StringResources.GetString(14982), resourceCulture);
            }
        }
        
        internal static string MessageTwelve {
            get {
                return Resources.GetString(StringResources.GetString(15035), resourceCulture);
            }
        }
        
        internal static string MessageThirteen {
            get {
                return Resources.GetString(StringResources.GetString(15020), resourceCulture);
            }
        }
        
        internal static string MessageFourteen {
            get {
                return Resources.GetString(StringResources.GetString(15009), resourceCulture);
            }
        }
        
        internal static string MessageFifteen {
            get {
                return Resources.GetString(StringResources.GetString(15706), resourceCulture);
            }
        }
        
        internal static string MessageSixteen {
            get {
                return Resources.GetString(StringResources.GetString(15695), resourceCulture);
            }
        }
        
        internal static string MessageSeventeen {
            get {
                return Resources.GetString(StringResources.GetString(15680), resourceCulture);
            }
        }
        
        internal static string MessageEighteen {
            get {
                return Resources.GetString(StringResources.GetString(15733), resourceCulture);
            }
        }
        
        internal static string MessageNineteen {
            get {
                return Resources.GetString(StringResources.GetString(15443), resourceCulture);
            }
        }
        
        internal static string MessageTwenty {
            get {
                return Resources.GetString(StringResources.GetString(15425), resourceCulture);
            }
        }
        
        internal static string MessageTwentyOne {
            get {
                return Resources.GetString(StringResources.GetString(15482), resourceCulture);
            }
        }
        
        internal static string MessageTwentyTwo {
            get {
                return Resources.GetString(StringResources.GetString(15471), resourceCulture);
            }
        }
        
        internal static string MessageTwentyThree {
            get {
                return Resources.GetString(StringResources.GetString(15379), resourceCulture);
            }
        }
        
        internal static string MessageTwentyFour {
            get {
                return Resources.GetString(StringResources.GetString(15364), resourceCulture);
            }
        }
        
        internal static string MessageTwentyFive {
            get {
                return Resources.GetString(StringResources.GetString(15403), resourceCulture);
            }
        }
        
        internal static string MessageTwentySix {
            get {
                return Resources.GetString(StringResources.GetString(15580), resourceCulture);
            }
        }
        
        internal static string MessageTwentySeven {
            get {
                return Resources.GetString(StringResources.GetString(15569), resourceCulture);
            }
        }
        
        internal static string MessageTwentyEight {
            get {
                return Resources.GetString(StringResources.GetString(15562), resourceCulture);
            }
        }
        
        internal static string MessageTwentyNine {
            get {
                return Resources.GetString(StringResources.GetString(15615), resourceCulture);
            }
        }
        
        internal static string MessageThirty {
            get {
                return Resources.GetString(StringResources.GetString(15600), resourceCulture);
            }
        }
        
        internal static string MessageThirtyOne {
            get {
                return Resources.GetString(StringResources.GetString(15589), resourceCulture);
            }
        }
        
        internal static string MessageThirtyTwo {
            get {
                return Resources.GetString(StringResources.GetString(15510), resourceCulture);
            }
        }
        
        internal static string MessageThirtyThree {
            get {
                return Resources.GetString(StringResources.GetString(15499), resourceCulture);
            }
        }
        
        internal static string MessageThirtyFour {
            get {
                return Resources.GetString(StringResources.GetString(15548), resourceCulture);
            }
        }
        
        internal static string MessageThirtyFive {
            get {
                return Resources.GetString(StringResources.GetString(15533), resourceCulture);
            }
        }
        
        internal static string MessageThirtySix {
            get {
                return Resources.GetString(StringResources.GetString(15526), resourceCulture);
            }
        }
    }
}
