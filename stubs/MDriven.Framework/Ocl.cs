// Stand-in for the framework's expression languages (OCL and its action language): a small evaluator for the
// expressions the code and the sample model use. Literals, variables, self, navigation a.b.c, method calls,
// Class.allInstances, Class.oclSingleton, Class.Create, ->select/reject/exists/first/last/size/orderby/
// notEmpty/isEmpty/includes, isNull/notNull, = <> < > <= >=, and/or/not, +, -, let..in, if..then..else..endif,
// and in actions := and ; sequences.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eco.Exceptions;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;

namespace Eco.Ocl
{
    /// <summary>An object the expressions can call operations on (selfVM is one).</summary>
    public interface IOclOperationHost
    {
        bool TryInvoke(string operation, object[] arguments, out object result);
    }

    class Scope
    {
        public IElement Self;
        public IExternalVariableList Variables;
        public Dictionary<string, object> Locals = new Dictionary<string, object>();
        public bool Action;

        public Scope With(string name, object value)
        {
            var s = new Scope { Self = Self, Variables = Variables, Action = Action, Locals = new Dictionary<string, object>(Locals) };
            s.Locals[name] = value;
            return s;
        }
    }

    /// <summary>A reference to a class, as the result of a class name in an expression.</summary>
    class ClassRef
    {
        public IClass Class;
    }

    class Token
    {
        public string Kind; // id, str, num, op, eof
        public string Text;
        public override string ToString() => Text;
    }

    delegate object Node(Scope s);

    class Parser
    {
        readonly List<Token> _tokens = new List<Token>();
        int _pos;
        readonly string _text;
        readonly OclServiceImpl _ocl;

        public Parser(string text, OclServiceImpl ocl)
        {
            _text = text;
            _ocl = ocl;
            Tokenize();
        }

        void Tokenize()
        {
            int i = 0;
            var s = _text;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
                {
                    while (i < s.Length && s[i] != '\n') i++;
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '$')
                {
                    int st = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '$')) i++;
                    _tokens.Add(new Token { Kind = "id", Text = s.Substring(st, i - st) });
                    continue;
                }
                if (char.IsDigit(c))
                {
                    int st = i;
                    while (i < s.Length && char.IsDigit(s[i])) i++;
                    if (i + 1 < s.Length && s[i] == '.' && char.IsDigit(s[i + 1]))
                    {
                        i++;
                        while (i < s.Length && char.IsDigit(s[i])) i++;
                    }
                    _tokens.Add(new Token { Kind = "num", Text = s.Substring(st, i - st) });
                    continue;
                }
                if (c == '\'')
                {
                    var sb = new System.Text.StringBuilder();
                    i++;
                    while (i < s.Length)
                    {
                        if (s[i] == '\'' && i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                        if (s[i] == '\'') break;
                        sb.Append(s[i++]);
                    }
                    if (i >= s.Length) throw Error("Unterminated string");
                    i++;
                    _tokens.Add(new Token { Kind = "str", Text = sb.ToString() });
                    continue;
                }
                foreach (var op in new[] { ":=", "->", "<>", "<=", ">=", "=", "<", ">", "+", "-", "*", "/", ".", ",", "(", ")", "|", ";" })
                {
                    if (string.CompareOrdinal(s, i, op, 0, op.Length) == 0)
                    {
                        _tokens.Add(new Token { Kind = "op", Text = op });
                        i += op.Length;
                        goto next;
                    }
                }
                throw Error("Unexpected character '" + c + "'");
            next:;
            }
            _tokens.Add(new Token { Kind = "eof", Text = "" });
        }

        EcoOclErrorException Error(string message) => new EcoOclErrorException(message, _text);
        Token Peek => _tokens[_pos];
        Token Next() => _tokens[_pos++];
        bool IsOp(string op) => Peek.Kind == "op" && Peek.Text == op;
        bool IsWord(string w) => Peek.Kind == "id" && string.Equals(Peek.Text, w, StringComparison.OrdinalIgnoreCase);
        void Expect(string op)
        {
            if (!IsOp(op)) throw Error("Expected '" + op + "' but found '" + Peek.Text + "'");
            _pos++;
        }
        void ExpectWord(string w)
        {
            if (!IsWord(w)) throw Error("Expected '" + w + "' but found '" + Peek.Text + "'");
            _pos++;
        }

        public Node ParseAll()
        {
            var n = ParseSequence();
            if (Peek.Kind != "eof") throw Error("Unexpected '" + Peek.Text + "'");
            return n;
        }

        Node ParseSequence()
        {
            var parts = new List<Node> { ParseStatement() };
            while (IsOp(";"))
            {
                _pos++;
                if (Peek.Kind == "eof" || IsOp(")")) break;
                parts.Add(ParseStatement());
            }
            if (parts.Count == 1) return parts[0];
            return s => { object r = null; foreach (var p in parts) r = p(s); return r; };
        }

        Node ParseStatement()
        {
            var left = ParseExpr();
            if (IsOp(":="))
            {
                _pos++;
                var right = ParseExpr();
                return s =>
                {
                    if (!s.Action) throw Error("Assignment is only allowed in actions");
                    var target = left(s) as IElement;
                    if (target == null || !target.Mutable) throw Error("The left side of := is not assignable");
                    var value = Unwrap(right(s));
                    target.AsObject = value;
                    return value;
                };
            }
            return left;
        }

        Node ParseExpr()
        {
            if (IsWord("let"))
            {
                _pos++;
                var name = Next().Text;
                Expect("=");
                var value = ParseExpr();
                ExpectWord("in");
                var body = ParseExpr();
                return s => body(s.With(name, Unwrap(value(s))));
            }
            if (IsWord("if"))
            {
                _pos++;
                var cond = ParseExpr();
                ExpectWord("then");
                var then = ParseSequence();
                ExpectWord("else");
                var els = ParseSequence();
                ExpectWord("endif");
                return s => Truth(cond(s)) ? then(s) : els(s);
            }
            return ParseOr();
        }

        Node ParseOr()
        {
            var left = ParseAnd();
            while (IsWord("or"))
            {
                _pos++;
                var l = left; var r = ParseAnd();
                left = s => Truth(l(s)) || Truth(r(s));
            }
            return left;
        }

        Node ParseAnd()
        {
            var left = ParseComparison();
            while (IsWord("and"))
            {
                _pos++;
                var l = left; var r = ParseComparison();
                left = s => Truth(l(s)) && Truth(r(s));
            }
            return left;
        }

        Node ParseComparison()
        {
            var left = ParseAdditive();
            foreach (var op in new[] { "=", "<>", "<=", ">=", "<", ">" })
            {
                if (IsOp(op))
                {
                    _pos++;
                    var l = left; var r = ParseAdditive();
                    return s => Compare(op, Unwrap(l(s)), Unwrap(r(s)));
                }
            }
            return left;
        }

        Node ParseAdditive()
        {
            var left = ParseMultiplicative();
            while (IsOp("+") || IsOp("-"))
            {
                var op = Next().Text;
                var l = left; var r = ParseMultiplicative();
                left = s => Arith(op, Unwrap(l(s)), Unwrap(r(s)));
            }
            return left;
        }

        Node ParseMultiplicative()
        {
            var left = ParseUnary();
            while (IsOp("*") || IsOp("/"))
            {
                var op = Next().Text;
                var l = left; var r = ParseUnary();
                left = s => Arith(op, Unwrap(l(s)), Unwrap(r(s)));
            }
            return left;
        }

        Node ParseUnary()
        {
            if (IsWord("not"))
            {
                _pos++;
                var e = ParseUnary();
                return s => !Truth(e(s));
            }
            if (IsOp("-"))
            {
                _pos++;
                var e = ParseUnary();
                return s => Arith("-", 0, Unwrap(e(s)));
            }
            return ParsePostfix();
        }

        List<Node> ParseArgs()
        {
            var args = new List<Node>();
            Expect("(");
            if (!IsOp(")"))
            {
                args.Add(ParseExpr());
                while (IsOp(",")) { _pos++; args.Add(ParseExpr()); }
            }
            Expect(")");
            return args;
        }

        Node ParsePostfix()
        {
            var node = ParsePrimary();
            while (true)
            {
                if (IsOp("."))
                {
                    _pos++;
                    var name = Next().Text;
                    List<Node> args = IsOp("(") ? ParseArgs() : null;
                    var target = node;
                    node = s => Member(s, target(s), name, args?.Select(a => Unwrap(a(s))).ToArray());
                }
                else if (IsOp("->"))
                {
                    _pos++;
                    var name = Next().Text;
                    string iterator = null;
                    Node body = null;
                    List<Node> args = null;
                    if (IsOp("("))
                    {
                        int save = _pos;
                        _pos++;
                        if (Peek.Kind == "id" && _tokens[_pos + 1].Kind == "op" && _tokens[_pos + 1].Text == "|")
                        {
                            iterator = Next().Text;
                            _pos++;
                            body = ParseExpr();
                            Expect(")");
                        }
                        else
                        {
                            _pos = save;
                            args = ParseArgs();
                        }
                    }
                    var target = node;
                    node = s => CollectionOp(s, target(s), name, iterator, body, args?.Select(a => Unwrap(a(s))).ToArray());
                }
                else
                    return node;
            }
        }

        Node ParsePrimary()
        {
            var t = Next();
            switch (t.Kind)
            {
                case "num":
                    if (t.Text.Contains(".")) { var d = double.Parse(t.Text, CultureInfo.InvariantCulture); return s => d; }
                    var i = int.Parse(t.Text, CultureInfo.InvariantCulture);
                    return s => i;
                case "str":
                    var str = t.Text;
                    return s => str;
                case "op":
                    if (t.Text == "(")
                    {
                        var inner = ParseSequence();
                        Expect(")");
                        return inner;
                    }
                    throw Error("Unexpected '" + t.Text + "'");
                case "id":
                    var name = t.Text;
                    switch (name.ToLowerInvariant())
                    {
                        case "true": return s => true;
                        case "false": return s => false;
                        case "null":
                        case "nullvalue": return s => null;
                        case "self": return s => s.Self;
                    }
                    if (IsOp("("))
                    {
                        var args = ParseArgs();
                        return s => Member(s, s.Self, name, args.Select(a => Unwrap(a(s))).ToArray());
                    }
                    return s => Identifier(s, name);
            }
            throw Error("Unexpected end of expression");
        }

        object Identifier(Scope s, string name)
        {
            if (s.Locals.TryGetValue(name, out var local)) return local;
            var v = s.Variables?[name];
            if (v != null) return v.Element;
            var c = _ocl.Space.TypeSystem.GetClassifierByName(name);
            if (c is IClass cls) return new ClassRef { Class = cls };
            if (s.Self is IObject self && self.UmlClass.AllStructuralFeatures.GetItemByName(name) != null)
                return Member(s, self, name, null);
            throw Error("Unknown name " + name);
        }

        object Member(Scope s, object target, string name, object[] args)
        {
            var lname = name.ToLowerInvariant();
            if (target is ClassRef cr)
            {
                switch (lname)
                {
                    case "allinstances":
                        return new ObjectList(_ocl.Space, cr.Class, _ocl.Space.Cache.AllInstances(cr.Class));
                    case "oclsingleton":
                        var existing = _ocl.Space.Cache.AllInstances(cr.Class).FirstOrDefault();
                        return existing ?? _ocl.Space.Cache.CreateNew(cr.Class);
                    case "create":
                        if (!s.Action) throw Error("Create is only allowed in actions");
                        return _ocl.Space.Cache.CreateNew(cr.Class);
                }
                var sm = cr.Class.AllMethods.GetItemByName(name);
                if (sm != null) return CallMethod(s, cr.Class, null, sm, args ?? new object[0]);
                throw Error("Unknown class operation " + cr.Class.Name + "." + name);
            }
            var value = Unwrap(target);
            // Only these few String operations exist here. OCL's substring, concat and toInteger
            // are not among them: on a string they reach neither branch below and end in the
            // "Cannot take" error.
            switch (lname)
            {
                case "isnull": return value == null;
                case "notnull": return value != null;
                case "isnullorempty": return value == null || (value is string str && str.Length == 0) || (value is IObjectList l && l.Count == 0);
                case "asstring": return value?.ToString() ?? "";
                case "tostring": return value?.ToString() ?? "";
                case "length" when value is string str2: return str2.Length;
                case "toupper" when value is string su: return su.ToUpperInvariant();
                case "tolower" when value is string sl: return sl.ToLowerInvariant();
                case "contains" when value is string sc: return args != null && args.Length == 1 && sc.Contains(args[0]?.ToString() ?? "", StringComparison.OrdinalIgnoreCase);
            }
            if (value is IOclOperationHost host && host.TryInvoke(name, args ?? new object[0], out var hostResult))
                return hostResult;
            if (value is IObject obj)
            {
                if (lname == "delete" && args == null)
                {
                    if (!s.Action) throw Error("Delete is only allowed in actions");
                    obj.Delete();
                    return null;
                }
                if (lname == "externalid" && args == null) return obj.ExternalId();
                if (lname == "defaultstringrepresentation" && args == null) return obj.DefaultStringRepresentation;
                var eo = (EcoObject)obj;
                if (args == null)
                {
                    var f = obj.UmlClass.AllStructuralFeatures.GetItemByName(name);
                    if (f != null)
                    {
                        if (f is IAssociationEnd ae && ae.IsMultiple) return eo.GetMemberValue(f);
                        return new Property(eo, f);
                    }
                }
                var m = obj.UmlClass.AllMethods.GetItemByName(name);
                if (m != null) return CallMethod(s, obj.UmlClass, obj, m, args ?? new object[0]);
                throw Error("Unknown member " + obj.UmlClass.Name + "." + name);
            }
            if (value == null)
            {
                // Navigating from nothing: a many-valued end gives an empty list, anything else nothing.
                var ends = _ocl.Space.TypeSystem.AllClasses.Select(c => c.AllStructuralFeatures.GetItemByName(name)).Where(f => f != null).ToList();
                if (ends.Count > 0 && ends.All(f => f is IAssociationEnd ae && ae.IsMultiple))
                    return new ObjectList(_ocl.Space, ends[0].Type_ as IClass, null);
                return null;
            }
            throw Error("Cannot take " + name + " of " + value.GetType().Name);
        }

        object CallMethod(Scope s, IClass cls, IObject obj, IMethod m, object[] args)
        {
            if (m.Parameters.Count != args.Length)
                throw Error(cls.Name + "." + m.Name + " takes " + m.Parameters.Count + " arguments");
            var vars = new VariableList();
            for (int i = 0; i < args.Length; i++)
                vars.Add(m.Parameters[i].Name, new ValueElement(args[i], m.Parameters[i].Type, true));
            if (!string.IsNullOrEmpty(m.Body))
            {
                var inner = new Scope { Self = obj, Variables = vars, Action = s.Action };
                return Unwrap(_ocl.Compile(m.Body)(inner));
            }
            var late = _ocl.Space.GetEcoService<IExternalLateBoundService>();
            if (late == null) throw Error(cls.Name + "." + m.Name + " has no body and no late bound service is registered");
            // A static method is handed an object of its class that is in no space's store, so the
            // service still reaches the space through it.
            var r = late.Execute(cls, obj ?? new EcoObject(_ocl.Space, cls, 0), m, vars);
            return r == null ? null : Unwrap(r);
        }

        object CollectionOp(Scope s, object target, string name, string iterator, Node body, object[] args)
        {
            var value = Unwrap(target);
            IClass elementClass = (value as IObjectList)?.UmlClass;
            List<object> items = value == null ? new List<object>()
                : value is IObjectList ol ? ol.Cast<object>().ToList()
                : value is IEnumerable<object> en && !(value is string) ? en.ToList()
                : new List<object> { value };
            Func<object, object> eval = o => Unwrap(body(s.With(iterator ?? "self", o)));
            // Only these collection operations are known here, and any other name ends in the
            // error below. OCL defines more, such as ->sum, ->union and ->asSet, and none of those
            // are handled.
            switch (name.ToLowerInvariant())
            {
                case "select": return MakeList(elementClass, items.Where(o => Truth(eval(o))));
                case "reject": return MakeList(elementClass, items.Where(o => !Truth(eval(o))));
                case "exists": return items.Any(o => Truth(eval(o)));
                case "forall": return items.All(o => Truth(eval(o)));
                case "collect": return MakeList(null, items.Select(eval));
                case "orderby": return MakeList(elementClass, items.OrderBy(eval, Comparer<object>.Create(CompareValues)));
                case "orderdescending": return MakeList(elementClass, items.OrderByDescending(eval, Comparer<object>.Create(CompareValues)));
                case "first": return items.FirstOrDefault();
                case "last": return items.LastOrDefault();
                case "size":
                case "count": return items.Count;
                case "notempty": return items.Count > 0;
                case "isempty": return items.Count == 0;
                case "isnullorempty": return items.Count == 0;
                case "includes": return args != null && args.Length == 1 && items.Contains(args[0]);
                case "excludes": return args != null && args.Length == 1 && !items.Contains(args[0]);
            }
            throw Error("Unknown collection operation " + name);
        }

        object MakeList(IClass elementClass, IEnumerable<object> items)
        {
            var list = items.ToList();
            if (list.All(o => o is IObject))
                return new ObjectList(_ocl.Space, elementClass ?? (list.FirstOrDefault() as IObject)?.UmlClass, list.Cast<IObject>());
            return list;
        }

        internal static object Unwrap(object o)
        {
            if (o is IObject || o is IObjectList || o is ClassRef) return o;
            if (o is IElement e) return Unwrap(e.AsObject);
            if (o is IEcoObject eco) return eco.AsIObject();
            return o;
        }

        static bool Truth(object o) => Unwrap(o) is bool b && b;

        static bool IsNumber(object o) => o is int || o is long || o is double || o is decimal || o is float || o is short || o is byte;

        static object Arith(string op, object l, object r)
        {
            if (op == "+" && (l is string || r is string))
                return (l?.ToString() ?? "") + (r?.ToString() ?? "");
            if (l == null || r == null) return null;
            if (l is int li && r is int ri)
                return op switch { "+" => li + ri, "-" => li - ri, "*" => li * ri, _ => (object)((double)li / ri) };
            if (IsNumber(l) && IsNumber(r))
            {
                var ld = Convert.ToDouble(l, CultureInfo.InvariantCulture);
                var rd = Convert.ToDouble(r, CultureInfo.InvariantCulture);
                return op switch { "+" => ld + rd, "-" => ld - rd, "*" => ld * rd, _ => ld / rd };
            }
            if (l is DateTime dl && r is TimeSpan tr)
                return op == "+" ? dl + tr : dl - tr;
            throw new InvalidOperationException("Cannot apply " + op + " to " + l.GetType().Name + " and " + r.GetType().Name);
        }

        static int CompareValues(object l, object r)
        {
            if (l == null && r == null) return 0;
            if (l == null) return -1;
            if (r == null) return 1;
            if (IsNumber(l) && IsNumber(r))
                return Convert.ToDouble(l, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(r, CultureInfo.InvariantCulture));
            if (l is IComparable c && l.GetType() == r.GetType()) return c.CompareTo(r);
            return string.CompareOrdinal(l.ToString(), r.ToString());
        }

        static object Compare(string op, object l, object r)
        {
            bool eq = (l == null || r == null) ? l == r
                : IsNumber(l) && IsNumber(r) ? Convert.ToDouble(l, CultureInfo.InvariantCulture) == Convert.ToDouble(r, CultureInfo.InvariantCulture)
                : (l is DynamicEnumString || r is DynamicEnumString) ? l.ToString() == r.ToString()
                : Equals(l, r);
            switch (op)
            {
                case "=": return eq;
                case "<>": return !eq;
            }
            int c = CompareValues(l, r);
            return op switch { "<" => c < 0, ">" => c > 0, "<=" => c <= 0, _ => c >= 0 };
        }
    }

    /// <summary>Both the query language and the action language; only actions may change objects.</summary>
    public class OclServiceImpl : IOclService, IActionLanguageService
    {
        readonly Dictionary<string, Node> _compiled = new Dictionary<string, Node>();
        public OclServiceImpl(EcoSpace space) { Space = space; }
        public EcoSpace Space { get; }

        internal Node Compile(string expression)
        {
            lock (_compiled)
            {
                if (!_compiled.TryGetValue(expression, out var n))
                    _compiled.Add(expression, n = new Parser(expression, this).ParseAll());
                return n;
            }
        }

        IElement Run(IElement root, string expression, IExternalVariableList variables, bool action)
        {
            var result = EvaluateBound(root, expression, variables, action);
            return result is IProperty p && p.AsObject is IObject o ? o : result;
        }

        /// <summary>As Evaluate, but a member path ending in a single object stays bound to its member, so it can be set.</summary>
        public IElement EvaluateBound(IElement root, string expression, IExternalVariableList variables, bool action) =>
            AsElement(Compile(expression)(new Scope { Self = root, Variables = variables, Action = action }));

        /// <summary>Objects, lists and bound members come back as they are; other values as constants.</summary>
        internal IElement AsElement(object result)
        {
            if (result is IElement e) return e;
            if (result is ClassRef) return new ValueElement(null, null, false);
            if (result is List<object> values) return new ValueElement(values, null, false);
            return new ValueElement(result, result == null ? null : Space.TypeSystem.GetClassifierByType(result.GetType()), false);
        }

        IElement IOclService.Evaluate(string expression) => Run(null, expression, null, false);
        IElement IOclService.Evaluate(IElement root, string expression) => Run(root, expression, null, false);
        IElement IOclService.Evaluate(IElement root, string expression, IExternalVariableList variables) => Run(root, expression, variables, false);
        IElement IOclService.Evaluate(string expression, IExternalVariableList variables) => Run(null, expression, variables, false);
        IElement IActionLanguageService.Evaluate(string expression) => Run(null, expression, null, true);
        IElement IActionLanguageService.Evaluate(string expression, IExternalVariableList variables) => Run(null, expression, variables, true);
        IElement IActionLanguageService.Evaluate(IElement root, string expression, IExternalVariableList variables) => Run(root, expression, variables, true);
    }
}
