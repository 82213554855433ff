"""Shared body of the libimobiledevice stand-ins (idevice_id, ideviceinfo, idevicepair, idevicebackup2).

Serves the iPhones found as folders under $GALTENIA_PHONES (default: phones/ beside these scripts).
One folder per iPhone, named by its UDID, holding:
  lockdown                  what `ideviceinfo -u UDID` prints (Key: Value lines)
  domains/DOMAIN            what `ideviceinfo -u UDID -q DOMAIN` prints
  state                     untrusted: the Trust prompt is declined, so pairing fails
  paired                    present once paired (idevicepair pair writes it)
  fs/DOMAIN/relative/path   the phone's files, backed up by idevicebackup2 with a Manifest.db
"""
import datetime, hashlib, os, plistlib, shutil, sqlite3, sys

HERE = os.path.dirname(os.path.realpath(__file__))
ROOT = os.environ.get("GALTENIA_PHONES") or os.path.join(HERE, "phones")


def iphones():
    if not os.path.isdir(ROOT):
        return []
    return sorted(d for d in os.listdir(ROOT) if os.path.isfile(os.path.join(ROOT, d, "lockdown")))


def fail(msg, code=1):
    sys.stderr.write(msg + "\n")
    sys.exit(code)


def phone_of(args):
    udid = args[args.index("-u") + 1] if "-u" in args else (iphones() or [""])[0]
    if udid not in iphones():
        fail(f"ERROR: Device {udid} not found!")
    return udid, os.path.join(ROOT, udid)


def paired(phone):
    return os.path.exists(os.path.join(phone, "paired"))


def idevice_id(args):
    for u in iphones():
        print(f"{u} (USB)")


def ideviceinfo(args):
    udid, phone = phone_of(args)
    if not paired(phone):
        fail("ERROR: Could not connect to lockdownd: Invalid HostID (-21)", 255)
    name = os.path.join(phone, "domains", args[args.index("-q") + 1]) if "-q" in args else os.path.join(phone, "lockdown")
    with open(name, encoding="utf-8") as f:
        sys.stdout.write(f.read())


def idevicepair(args):
    udid, phone = phone_of(args)
    if "validate" in args:
        if paired(phone):
            return print(f"SUCCESS: Validated pairing with device {udid}")
        fail(f"ERROR: Device {udid} is not paired with this host")
    if "pair" in args:
        with open(os.path.join(phone, "state"), "a+", encoding="utf-8") as f:
            f.seek(0)
            if f.read().strip() == "untrusted":
                fail(f"ERROR: Please accept the trust dialog on the screen of device {udid}, then attempt to pair again.")
        open(os.path.join(phone, "paired"), "w").close()
        return print(f"SUCCESS: Paired with device {udid}")
    fail("ERROR: Unknown command")


def idevicebackup2(args):
    udid, phone = phone_of(args)
    if not paired(phone):
        fail("ERROR: Could not connect to lockdownd, error code -21")
    target = os.path.join(args[-1], udid)
    os.makedirs(target, exist_ok=True)
    db = os.path.join(target, "Manifest.db")
    if os.path.exists(db):
        os.remove(db)
    con = sqlite3.connect(db)
    con.execute("CREATE TABLE Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB)")
    con.execute("CREATE TABLE Properties (key TEXT PRIMARY KEY, value BLOB)")
    fs = os.path.join(phone, "fs")
    for d, _, files in os.walk(fs):
        for n in sorted(files):
            full = os.path.join(d, n)
            domain, _, rel = os.path.relpath(full, fs).replace(os.sep, "/").partition("/")
            fid = hashlib.sha1(f"{domain}-{rel}".encode()).hexdigest()
            os.makedirs(os.path.join(target, fid[:2]), exist_ok=True)
            shutil.copyfile(full, os.path.join(target, fid[:2], fid))
            con.execute("INSERT INTO Files VALUES (?, ?, ?, 1, ?)",
                        (fid, domain, rel, plistlib.dumps({"Size": os.path.getsize(full)}, fmt=plistlib.FMT_BINARY)))
    con.commit()
    con.close()
    info = {}
    with open(os.path.join(phone, "lockdown"), encoding="utf-8") as f:
        for line in f:
            if ":" in line:
                k, v = line.split(":", 1)
                info[k.strip()] = v.strip()
    now = datetime.datetime.now(datetime.timezone.utc).replace(tzinfo=None)
    with open(os.path.join(target, "Info.plist"), "wb") as f:
        plistlib.dump({"Device Name": info.get("DeviceName", ""), "Product Type": info.get("ProductType", ""),
                       "Product Version": info.get("ProductVersion", ""), "Unique Identifier": udid,
                       "Serial Number": info.get("SerialNumber", ""), "Last Backup Date": now}, f)
    with open(os.path.join(target, "Manifest.plist"), "wb") as f:
        plistlib.dump({"IsEncrypted": False, "Version": "10.0", "Date": now,
                       "Lockdown": {"ProductVersion": info.get("ProductVersion", ""), "UniqueDeviceID": udid}}, f)
    with open(os.path.join(target, "Status.plist"), "wb") as f:
        plistlib.dump({"IsFullBackup": True, "SnapshotState": "finished", "Version": "3.3", "Date": now}, f)
    print("Backup Successful.")


def main(tool):
    globals()[tool](sys.argv[1:])
