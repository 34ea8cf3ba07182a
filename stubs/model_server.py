#!/usr/bin/env python3
"""
Stand-in for the user's own OpenAI-style model service (the "自备 API" in 模型配置). It is NOT a
language model: it answers POST .../chat/completions by reading the user's instruction with a few
fixed Chinese patterns, so the program's AI paths can be tried without a real service. Standard
library only; it listens on 127.0.0.1 because the program accepts plain http only on loopback.

  python3 stubs/model_server.py [port]        (default port 8765)
  模型配置: API 地址 http://127.0.0.1:8765/v1, 模型名称 any text (e.g. local-stub), 密钥 empty or any.

Three requests are understood, told apart by their messages:
- the connection test (system "Reply OK.") gets "OK";
- the rules prompt (system text is the program's rule grammar) gets a JSON array of rules built
  from the instruction, one step per clause, or [] when any clause is not understood;
- the names prompt (user text is {"instruction","startIndex","names":[{"id","name"}]}) gets one
  {"id","name"} per input: the name tidied (separators to spaces, spaces collapsed, trimmed).
"""
import json
import re
import sys
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

NUMBERS = {"一": 1, "两": 2, "二": 2, "三": 3, "四": 4, "五": 5, "六": 6, "七": 7, "八": 8, "九": 9, "十": 10}
PAIRS = {'"': '"', "'": "'", "“": "”", "‘": "’", "「": "」", "『": "』"}
WORDS = {"空格": " ", "下划线": "_", "连字符": "-", "横线": "-", "短横线": "-", "点": ".", "空": "", "空白": "", "无": ""}
SORTS = {"名称": "name", "文件名": "name", "大小": "size", "修改时间": "modified", "修改日期": "modified", "创建时间": "created", "创建日期": "created"}


def count(s):
    """'3' or '三' gives 3; anything else gives None."""
    return int(s) if s.isdigit() else NUMBERS.get(s)


def value(s):
    """Quoted text is taken as written; unquoted text is trimmed and a few words map to characters."""
    s = s.strip()
    if len(s) >= 2 and PAIRS.get(s[0]) == s[-1]:
        return s[1:-1]
    return WORDS.get(s, s)


def rule(kind, **fields):
    return dict(Kind=kind, **fields)


def clause_rule(c):
    """One clause to one rule in the program's field names, or None when it is not understood."""
    m = re.fullmatch(r"(?:全部|统一|都)?(?:转为|转成|转换为|转换成|改为|改成|变为|变成|换成)?(小写|大写|简体|繁体)(?:字母|中文|字)?", c)
    if m:
        return rule("clean", Mode={"小写": 1, "大写": 2, "简体": 3, "繁体": 4}[m.group(1)])
    m = re.fullmatch(r"(繁|简)体?中?文?(?:转为|转成|转换为|转)(简|繁)体?中?文?", c)
    if m and m.group(1) != m.group(2):
        return rule("clean", Mode=3 if m.group(1) == "繁" else 4)
    if re.fullmatch(r"合并.*(?:下划线|连字符|横线).*", c):
        return rule("clean", Join=True)
    m = re.fullmatch(r"(?:删除|删掉|去掉|去除|移除|清除)(.+)", c)
    if m:
        t = m.group(1).strip()
        if "括号" in t:
            return rule("clean", Brackets=True)
        if re.fullmatch(r"(?:首尾|两端|前后)(?:的)?(?:空格|空白)", t):
            return rule("clean", Trim=True)
        if re.fullmatch(r"(?:所有|全部)?(?:的)?(?:空格|空白)", t):
            return rule("clean", Spaces=True)
        if re.fullmatch(r"(?:所有|全部)?(?:的)?数字", t):
            return rule("clean", Digits=True)
        n = re.fullmatch(r"最?(前|后)(\w+?)(?:个字符|个字|位)", t)
        if n and count(n.group(2)):
            return rule("replace", Mode=1 if n.group(1) == "前" else 2, N=str(count(n.group(2))), B="")
        n = re.fullmatch(r"(.+?)(之后|以后|后面|之前|以前|前面)的?(?:全部|所有)?(?:内容|部分|文字)?", t)
        if n:
            return rule("replace", Mode=4 if n.group(2) in ("之后", "以后", "后面") else 5, A=value(n.group(1)), B="")
        t = value(re.sub(r"^(?:所有|全部)的?", "", t))
        return rule("replace", A=t, B="") if t else None
    if "序号" in c or "编号" in c:
        width = re.search(r"(\d+|[一二两三四五六七八九十])位", c)
        start = re.search(r"从(\d+)开始", c)
        step = re.search(r"(?:步长|间隔)(?:为)?(\d+)", c)
        seq = dict(Start=start.group(1) if start else "1", Step=step.group(1) if step else "1",
                   Width=str(count(width.group(1))) if width else "")
        if re.search(r"加|添加|插入|增加|附加|带上", c):
            return rule("insert", Mode=1, Pos=0 if re.search(r"开头|前面|最前|之前|前加", c) else 2, **seq)
        return rule("number", **seq)
    for pos, head, place in ((0, "前缀", "开头|前面|最前面|最前"), (2, "后缀", "结尾|末尾|后面|最后面|最后")):
        m = re.fullmatch(r"(?:添加|加上|增加|加)?%s(?:为|是)?[:：]?(.+)" % head, c) or \
            re.fullmatch(r"在?(?:文件名)?(?:%s)(?:添加|加上|增加|加|插入)(.+)" % place, c)
        if m:
            return rule("insert", Mode=0, Pos=pos, A=value(m.group(1)))
    m = re.fullmatch(r"(?:把|将)?(.+?)(?:全部|都|统一)?(?:替换为|替换成|改为|改成|换成|换为|变成|变为|->|→|=>)(.*)", c)
    if m and value(m.group(1)):
        r = rule("replace", A=value(m.group(1)), B=value(m.group(2)))
        if r["A"].startswith("第一个"):
            r.update(A=value(r["A"][3:]), First=True)
        return r
    return None


def rules_for(text):
    """The whole instruction to a rule list; [] when any clause is not understood, as the grammar asks."""
    ignore = bool(re.search(r"不区分大小写|忽略大小写", text))
    text = re.sub(r"[（(]?(?:不区分大小写|忽略大小写)[)）]?", "", text)
    by_folder = bool(re.search(r"(?:按|每个|分)文件夹", text))
    text = re.sub(r"(?:按|每个|分)文件夹(?:分别|独立|单独)?(?:计数)?", "", text)
    sort = None
    m = re.search(r"按(名称|文件名|大小|修改时间|修改日期|创建时间|创建日期)(降序|倒序|升序|顺序)?(?:排序|排列)?(降序|倒序)?", text)
    if m:
        sort = (SORTS[m.group(1)], (m.group(2) or m.group(3) or "") in ("降序", "倒序"))
        text = text[:m.start()] + "，" + text[m.end():]
    rules = []
    for c in re.split(r"[，,。；;\n]+|然后|接着", text):
        c = re.sub(r"^(?:先|再|并且|并|同时|另外)+", "", c.strip()).strip()
        if not c:
            continue
        # "从10开始", "3位" or "步长2" on its own belongs to the numbering step before it.
        m = re.fullmatch(r"从(\d+)开始|(\d+|[一二两三四五六七八九十])位数?|(?:步长|间隔)为?(\d+)", c)
        if m and rules and "Step" in rules[-1]:
            key, v = [("Start", m.group(1)), ("Width", m.group(2) and str(count(m.group(2)))), ("Step", m.group(3))][m.lastindex - 1]
            rules[-1][key] = v
            continue
        r = clause_rule(c)
        if r is None:
            return []
        if ignore and r["Kind"] == "replace":
            r["Ignore"] = True
        if by_folder and (r["Kind"] == "number" or (r["Kind"] == "insert" and r["Mode"] == 1)):
            r["ByFolder"] = True
        rules.append(r)
    if rules and sort:
        rules[0]["SortBy"] = sort[0]
        if sort[1]:
            rules[0]["Desc"] = True
    return rules


def tidy(s):
    """Separators to single spaces, runs of hyphens to one, then trimmed."""
    s = re.sub(r"[\s_.]+", " ", s)
    return re.sub(r"-{2,}", "-", s).strip(" -")


def names_for(data):
    """Each input name tidied; a name that tidies to nothing is kept as it was."""
    return [{"id": entry["id"], "name": tidy(str(entry["name"])) or str(entry["name"])} for entry in data["names"]]


def answer(system, user):
    """The reply text for one request, or None when the request is none of the three kinds."""
    try:
        data = json.loads(user)
    except ValueError:
        data = None
    if isinstance(data, dict) and isinstance(data.get("names"), list):
        return json.dumps(names_for(data), ensure_ascii=False)
    if '"Kind"' in system:
        return json.dumps(rules_for(user), ensure_ascii=False)
    if system.strip().lower().startswith("reply ok"):
        return "OK"
    return None


class Handler(BaseHTTPRequestHandler):
    # HTTP/1.1 so a client's "Expect: 100-continue" is answered at once.
    protocol_version = "HTTP/1.1"

    def send(self, status, body):
        raw = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def error(self, status, message):
        self.send(status, {"error": {"message": message, "type": "invalid_request_error"}})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if not self.path.rstrip("/").endswith("/chat/completions"):
            return self.error(404, "only POST .../chat/completions is served")
        try:
            req = json.loads(body.decode("utf-8"))
            messages = {m["role"]: str(m["content"]) for m in req["messages"]}
            text = answer(messages.get("system", ""), messages.get("user", ""))
        except (ValueError, KeyError, TypeError) as e:
            return self.error(400, "bad request: %s" % e)
        if text is None:
            return self.error(400, "this stand-in answers only the program's test, rules and names prompts")
        # Counts are characters, not tokens: this stand-in has no tokenizer.
        prompt = sum(len(m) for m in messages.values())
        self.send(200, {
            "id": "chatcmpl-" + uuid.uuid4().hex, "object": "chat.completion", "created": int(time.time()),
            "model": req.get("model", ""),
            "choices": [{"index": 0, "message": {"role": "assistant", "content": text}, "finish_reason": "stop"}],
            "usage": {"prompt_tokens": prompt, "completion_tokens": len(text), "total_tokens": prompt + len(text)},
        })


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("model stand-in on http://127.0.0.1:%d/v1 (POST /v1/chat/completions)" % port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
