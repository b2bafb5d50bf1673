namespace acad_bimtools.Properties {

    /// <summary>
    ///   Třída pro ověřené prostředky atd. s možným vyhledáváním lokalizovaných prostředků atd.
    /// </summary>
    // Tato třída byla automaticky vygenerována nástrojem StronglyTypedResourceBuilder
    // prostřednictvím nástroje jako je ResGen nebo Visual Studio.
    // Chcete-li přidat nebo odebrat člena, upravte soubor .ResX a pak certifikát ResGen
    // spusťte s argumentem readb/m nebo se vytvořte sestavení prostředků Visual Studio projektu znovu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Vrací instanci ResourceManager, která se používá touto třídou.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("acad_bimtools.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Přepíše vlastnost CurrentUICulture aktuálního vlákna pro všechna
        ///   vyhledání zdrojů pomocí této třídy zdrojů s přetypováním.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Hledá lokalizovanou ikonu typu System.Drawing.Icon.
        /// </summary>
        internal static global::System.Drawing.Icon cadastre {
            get {
                object obj = ResourceManager.GetObject("cadastre", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }

        /// <summary>
        ///   Hledá lokalizovanou ikonu typu System.Drawing.Icon.
        /// </summary>
        internal static global::System.Drawing.Icon detail {
            get {
                object obj = ResourceManager.GetObject("detail", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }

        /// <summary>
        ///   Hledá lokalizovanou ikonu typu System.Drawing.Icon.
        /// </summary>
        internal static global::System.Drawing.Icon sandwich {
            get {
                object obj = ResourceManager.GetObject("sandwich", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }

        /// <summary>
        ///   Hledá lokalizovanou ikonu typu System.Drawing.Icon.
        /// </summary>
        internal static global::System.Drawing.Icon settings {
            get {
                object obj = ResourceManager.GetObject("settings", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
    }
}
