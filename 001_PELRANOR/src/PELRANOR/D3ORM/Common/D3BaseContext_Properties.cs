using System.Text.RegularExpressions;
using PELRANOR.D3ORM.Common.Abstract;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Common
{
    public partial class D3BaseContext
    {
        private string _dateFormat;
        /// <summary>
        /// Format cho DbParameter khi giá trị là DateOnly hoặc DateTime
        /// </summary>
        public string DateFormat { get => _dateFormat; set => _dateFormat = value; }

        private string _dbIdColumnFormat;
        /// <summary>
        /// Cột Id khi select, insert trong DB
        /// </summary>
        public string DbIdColumnFormat { get => _dbIdColumnFormat; set => _dbIdColumnFormat = value; }

        /// <summary>
        /// The placeholder that stands for the entity name in the name formats, as in "{0}Id".
        /// </summary>
        internal const string EntityPlaceholder = "{0}";

        /// <summary>
        /// This is the default name pattern. The field initializer does not run the setter, so the
        /// regexes stay null until DtoPatternFormat is assigned.
        /// </summary>
        private string _dtoPatternFormat = EntityPlaceholder + "DTO";
        /// <summary>
        /// Định dạng tên có cả tol cả bol
        /// </summary>
        public string DtoPatternFormat
        {
            get => _dtoPatternFormat;
            
            set
            {
                // When this check throws, the format and the regexes keep the previous value's.
                if (!value.Contains(EntityPlaceholder))
                {
                    throw ExceptionFactory.CreateSimpleException;
                }
                _dtoPatternFormat = value;

                // The value is used as a regex, so "{0}DTO" becomes "(?<entityName>.*)DTO".
                // Regex metacharacters in the format keep their regex meaning.
                this.DtoPatternRegex = new Regex(value.Replace(EntityPlaceholder, "(?<entityName>.*)"));
                var patterns = value.Split(EntityPlaceholder, StringSplitOptions.RemoveEmptyEntries);
                // The prefix and suffix regexes are rebuilt only when the format has exactly one
                // non-empty literal part. "{0}DTO" has the single part "DTO".
                if (patterns.Length == 1)
                {
                    // The literal part is a prefix when the format ends with the placeholder, a
                    // suffix when it starts with it; the other regex is cleared.
                    this.DtoPatternPrefixRegex = value.StartsWith(EntityPlaceholder) ? null : new Regex("^" + patterns.First());
                    this.DtoPatternSufixRegex = value.EndsWith(EntityPlaceholder) ? null : new Regex(patterns.Last() + "$");
                }
            }
        }

        private Regex _dtoPatternRegex;
        /// <summary>
        /// Biểu thức lấy tên entity từ tên instance
        /// </summary>
        public Regex DtoPatternRegex { get => _dtoPatternRegex; protected set => _dtoPatternRegex = value; }

        private Regex _dtoPatternPrefixRegex;
        /// <summary>
        /// Biểu thức lấy tên entity từ tên instance nếu nó bắt đầu bằng chữ thường
        /// </summary>
        public Regex DtoPatternPrefixRegex { get => _dtoPatternPrefixRegex; protected set => _dtoPatternPrefixRegex = value; }

        private Regex _dtoPatternSufixRegex;
        /// <summary>
        /// Biểu thức lấy tên entity từ tên instance nếu nó bắt đầu bằng chữ thường
        /// </summary>
        public Regex DtoPatternSufixRegex { get => _dtoPatternSufixRegex; protected set => _dtoPatternSufixRegex = value; }

        /// <summary>
        /// Entity Mappings.
        /// </summary>
        public Dictionary<Type, EntityMapping> EntityMappings { get; set; }

        /// <summary>
        /// This is set once in the constructor from the namespace of the first mapped type.
        /// </summary>
        private readonly string _entitiesNameSpace;
        /// <summary>
        /// Namespace of Entity classes.
        /// </summary>
        public string EntitiesNameSpace => _entitiesNameSpace;

        /// <summary>
        /// Defines exceptional dbName for entity property. dbName is stored in Db.
        /// </summary>
        public Dictionary<string, string> ExceptionalDbColumnNames { get; set; } = new();

        private string _notEqualOperator;
        /// <summary>
        /// Toán tử dùng cho Distinct
        /// </summary>
        public string NotEqualOperator => _notEqualOperator;

        private readonly char _parameterPrefix;
        public char ParameterPrefix => _parameterPrefix;

        /// <summary>
        /// Properties in Entity class.
        /// </summary>
        /// <param name="name"></param>
        protected abstract string GetDbNameInner(string name);

        public string EntityIdPropFormat { get; set; }

        string _entityIdPropPermPart;
        /// <summary>
        /// Remove {0} from <see cref="EntityIdPropFormat"/>
        /// </summary>
        public string EntityIdPropPermPart => _entityIdPropPermPart;

        /// <summary>
        /// Use <see cref="D3Specification.GetList"/>.
        /// </summary>
        public List<string> OtherModelNamespaces { get; set; } = new();


        /// <summary>
        /// Default value is false
        /// </summary>
        public bool UseFullIdOrderBy { get; set; }

        /// <summary>
        /// Derived types may override the quote characters. The base constructor reads them through
        /// virtual calls, so an override must not depend on state the derived constructor sets.
        /// </summary>
        private readonly char _idefStart = '[';
        /// <summary>
        /// Start of idefier Default is '['
        /// </summary>
        public virtual char IdefStart => _idefStart;

        private readonly char _idefEnd = ']';
        /// <summary>
        /// End of idefier Default is ']'
        /// </summary>
        public virtual char IdefEnd => _idefEnd;

        string _innerJoinTableIdefStart;
        /// <summary>
        /// Prefix for SQL join. Default is <see cref="IdefStart"/> + <see cref="JoinPrefixChar"/><see cref="IdefEnd"/> + '.'
        /// </summary>
        public string InnerJoinPrefix { get; set; }

        /// <summary>
        /// <see cref="InnerJoinPrefix"/> + '.'
        /// </summary>
        public string InnerJoinTableIdefStart => _innerJoinTableIdefStart;

        public char JoinPrefixChar { get; set; }

        /// <summary>
        /// <see cref="IdefStart"/> + <see cref="JoinPrefix"/> + <see cref="IdefEnd"/>
        /// </summary>
        public string JoinPrefix { get; set; }

        /// <summary>
        /// This is true when the format ends with {0}, such as "Id{0}". It is
        /// false when the format starts with it.
        /// </summary>
        private readonly bool _startsWithEntityIdPermPart;
        /// <summary>
        /// Nếu <see cref="EntityIdPropFormat"/> có dạng {0}Id*<br></br>
        /// [note]: Luôn đảm bảo <see cref="EntityIdPropFormat"/> không bị null.
        /// </summary>
        public bool StartsWithEntityIdPermPart => _startsWithEntityIdPermPart;

        /// <summary>
        /// True when the placeholder sits at either end of the format, which the constructor
        /// requires.
        /// </summary>
        private bool _useEntityIdProperty;
        /// <summary>
        /// Use <see cref="EntityIdPropFormat"/>
        /// </summary>
        private bool UseEntityIdProperty => _useEntityIdProperty;

        private bool _useAutoIncrement = true;
        /// <summary>
        /// Nếu Id field là Auto increment thì Db sẽ luôn giá trị này.
        /// <br></br>
        /// <br></br>[note]: Default = TRUE.
        /// <br></br>[note]: Chỉ có giá trị trong phương thức Create.
        /// </summary>
        public bool UseAutoIncrement { get => _useAutoIncrement; set => _useAutoIncrement = value; }
    }
}
