#!/usr/bin/env python3
# Builds ShellMenu and drives it as its users do: request lines on standard input under Xvfb, answers
# on standard output, and the shell stand-in's line for each command run on standard error.
import os, subprocess, sys, tempfile

root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
subprocess.run(["dotnet", "build", root], check=True)
tmp = os.path.realpath(tempfile.mkdtemp())

def make(name):
    path = os.path.join(tmp, name)
    open(path, "w").close()
    return path

def run(lines, click=None):
    env = {k: v for k, v in os.environ.items() if k != "STUB_CLICK"}
    if click: env["STUB_CLICK"] = click
    r = subprocess.run(["xvfb-run", "-a", "mono", os.path.join(root, "bin/Debug/net48/ShellMenu.exe")], env=env,
                       input="".join(l + "\n" for l in lines), capture_output=True, encoding="utf-8", timeout=120)
    out = r.stdout.splitlines()
    assert out[:1] == ["ready"], r.stdout + r.stderr
    return out[1:], [l for l in r.stderr.splitlines() if l.startswith(("invoke\t", "live\t"))]

def test_open_one_file():
    a = make("a.txt")
    assert run(["10\t20\t" + a], "open") == (["done cmd=1 items=4 verb=open invoke=0"], ["invoke\topen\t%s\t%s" % (tmp, a)])

def test_open_several_files_once():
    files = [make("b.txt"), make("é.txt"), make("c d.txt")]
    assert run(["1\t2\t" + "\t".join(files)], "open") == (["done cmd=1 items=4 verb=open invoke=0"],
                                                          ["\t".join(["invoke", "open", tmp] + files)])

def test_dismissed_runs_nothing():
    assert run(["1\t2\t" + make("a.txt")]) == (["done cmd=0 items=4"], [])

def test_rename_reported_not_run():
    assert run(["1\t2\t" + make("a.txt")], "rename") == (["done cmd=3 items=4 verb=rename"], [])

def test_faulty_lines_each_answered():
    a, missing = make("a.txt"), os.path.join(tmp, "missing.txt")
    out, invoked = run(["", "1\t2", "x\t2\t" + a, "1\t2\t" + missing, "1\t2\t%s\t%s" % (a, missing), "1\t2\t" + a], "open")
    assert out[:2] == ["error not a request"] * 2 and out[2].startswith("error "), out
    assert out[3:] == ["done error SHParseDisplayName 80070002 " + missing] * 2 + ["done cmd=1 items=4 verb=open invoke=0"], out
    assert invoked == ["invoke\topen\t%s\t%s" % (tmp, a)]

passed = failed = 0
for name, test in [(n, t) for n, t in globals().items() if n.startswith("test_")]:
    try:
        test(); passed += 1; print("ok", name)
    except Exception as e:
        failed += 1; print("FAILED", name, repr(e))
print("%d passed, %d failed" % (passed, failed))
sys.exit(1 if failed else 0)
