#!/usr/bin/env python3
"""Stand-in for the central server of Ludoteca Cashier, not the real server: a small working
replacement for local runs and tests, on 127.0.0.1 only.

It serves what ApiClient calls, with the same names:
  GET  api.php?accion=catalogo     -> {"ok": true, "catalogo": {...}}
  POST api.php?accion=sincronizar  -> {"ok": true, "operaciones": [{"id", "estado", "error", "resultado"}]}
Every request carries the device key in X-API-Key. State lives in memory, seeded from
catalog.json beside this file.

Usage: python3 stubs/server.py PORT API_KEY
"""
import copy
import json
import sys
import threading
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs, urlparse


class Refused(Exception):
    """An operation the server turns down; it is answered with estado "rechazada"."""


def digits(text):
    return "".join(c for c in text or "" if c.isdigit())


class State:
    def __init__(self, seed):
        self.catalog = {k: v for k, v in copy.deepcopy(seed).items() if not k.startswith("_")}
        # Offline ids (negative family and child ids, local visit and register ids) -> server ids.
        self.ids = {"cliente": {}, "nino": {}, "acceso": {}}
        self.next_id = 1000
        # Operation id -> the answer it got when it was applied.
        self.applied = {}

    def snapshot(self):
        return dict(self.catalog, servidor_utc=datetime.now(timezone.utc).isoformat())

    def sync(self, operations):
        answers = []
        for operation in operations:
            if operation["id"] not in self.applied:
                saved = copy.deepcopy((self.catalog, self.ids, self.next_id))
                try:
                    handler = getattr(self, "op_" + operation["tipo"], None)
                    if handler is None:
                        raise Refused("Tipo de operación desconocido: " + operation["tipo"])
                    result = handler(operation["carga"])
                except Exception as error:  # nothing of a failed operation stays applied
                    self.catalog, self.ids, self.next_id = saved
                    answers.append({"id": operation["id"], "estado": "rechazada" if isinstance(error, Refused) else "error",
                                    "error": str(error), "resultado": None})
                    continue
                self.catalog["version"] += 1
                self.applied[operation["id"]] = {"id": operation["id"], "estado": "procesada", "error": None, "resultado": result}
            answers.append(self.applied[operation["id"]])
        return answers

    def new_id(self):
        self.next_id += 1
        return self.next_id

    def find(self, table, kind, local_id, message):
        server_id = self.ids[kind].get(local_id, local_id)
        for row in self.catalog[table]:
            if row["id"] == server_id:
                return row
        raise Refused(message)

    def client(self, local_id):
        return self.find("clientes", "cliente", local_id, "La familia no existe en el servidor.")

    def child(self, local_id):
        return self.find("ninos", "nino", local_id, "El niño no existe en el servidor.")

    def visit(self, reference):
        key = reference["acceso_id"] if reference.get("acceso_id") is not None else reference["local_visit_id"]
        return self.find("accesos_activos", "acceso", key, "La estancia no está activa en el servidor.")

    def cash(self):
        if self.catalog["caja"] is None:
            raise Refused("No hay caja abierta en el servidor.")
        return self.catalog["caja"]

    def income(self, method, amount):
        """Cash (efectivo) income raises the open register's expected cash; other methods don't."""
        if method == "efectivo" and self.catalog["caja"] is not None:
            self.catalog["caja"]["efectivo_esperado"] = round(self.catalog["caja"]["efectivo_esperado"] + amount, 2)

    def new_visit(self, local_id, **fields):
        branch = self.catalog["sucursal"]
        tiers = [{"despues_minuto": t["despues_minuto"], "precio_minuto": t["precio_minuto"]} for t in branch["tarifas"]]
        visit = dict(fields, id=self.new_id(), sucursal_id=branch["id"], sucursal=branch["nombre"],
                     tolerancia_minutos=branch["tolerancia_minutos"],
                     tarifa_snapshot=json.dumps({"precio_minuto": branch["precio_minuto"], "escalones": tiers}))
        self.catalog["accesos_activos"].append(visit)
        self.ids["acceso"][local_id] = visit["id"]
        return {"local_visit_id": local_id, "acceso_id": visit["id"]}

    def daycare_price(self):
        branch = self.catalog["sucursal"]
        if not branch["guarderia_habilitada"]:
            raise Refused("La guardería no está habilitada.")
        return branch["guarderia_costo_estancia"]

    def op_open_cash(self, p):
        if self.catalog["caja"] is not None:
            raise Refused("Ya existe una caja abierta.")
        cash_id = self.new_id()
        self.catalog["caja"] = {"id": cash_id, "apertura": p["at"], "monto_inicial": p["amount"], "efectivo_esperado": p["amount"]}
        return {"corte_id": cash_id}

    def op_cash_expense(self, p):
        cash = self.cash()
        cash["efectivo_esperado"] = round(cash["efectivo_esperado"] - p["amount"], 2)
        return {}

    def op_close_cash(self, p):
        cash = self.cash()
        self.catalog["caja"] = None
        return {"corte_id": cash["id"]}

    def op_register_family(self, p):
        if any(digits(c["telefono"]) == digits(p["telefono"]) for c in self.catalog["clientes"]):
            raise Refused("Este teléfono ya pertenece a una familia.")
        client_id = self.new_id()
        self.catalog["clientes"].append({"id": client_id, "nombre": p["nombre"], "apellidos": p["apellido"], "telefono": p["telefono"],
                                         "minutos_disponibles": 0, "recargas_fidelidad": 0, "recompensas_fidelidad": 0})
        self.ids["cliente"][p["cliente_id"]] = client_id
        for child in p["ninos"]:
            child_id = self.new_id()
            self.catalog["ninos"].append({"id": child_id, "cliente_id": client_id, "nombre": child["nombre"], "apellidos": "", "alergias": "", "notas": ""})
            self.ids["nino"][child["id"]] = child_id
        return {"cliente_id": client_id}

    def op_registered_entry(self, p):
        client = self.client(p["cliente_id"])
        daycare = {self.child(i)["id"] for i in p["guarderia_nino_ids"]}
        group = str(uuid.uuid4())
        mapping = []
        for item in p["ninos"]:
            child = self.child(item["nino_id"])
            if child["cliente_id"] != client["id"]:
                raise Refused("El niño no pertenece a la familia.")
            if any(v["nino_id"] == child["id"] for v in self.catalog["accesos_activos"]):
                raise Refused(child["nombre"] + " ya está dentro.")
            mapping.append(self.new_visit(item["local_visit_id"], nino_id=child["id"], cliente_id=client["id"],
                                          nino=f"{child['nombre']} {child['apellidos']}".strip(),
                                          tutor=f"{client['nombre']} {client['apellidos']}".strip(), telefono=client["telefono"],
                                          persona_entrega=p["recibido_por"], hora_entrada_utc=p["at"],
                                          minutos_al_entrar=p["minutos_asignados_cada_uno"], entrada_rapida=0, grupo_acceso=group,
                                          modo_cobro=p["modo_cobro"], guarderia_contratada=int(child["id"] in daycare)))
        if daycare:
            self.income(p["guarderia_metodo"], len(daycare) * self.daycare_price())
        return {"ninos": mapping}

    def op_quick_entry(self, p):
        packages = {x["id"]: x for x in self.catalog["paquetes"]}
        group = str(uuid.uuid4())
        total = 0
        mapping = []
        for item in p["items"]:
            if item["package_id"] not in packages:
                raise Refused("Uno de los paquetes no está disponible.")
            package = packages[item["package_id"]]
            total += package["precio"] + (self.daycare_price() if item["daycare"] else 0)
            mapping.append(self.new_visit(item["local_visit_id"], nino_id=0, cliente_id=0, nino=item["name"], tutor=p["guardian"],
                                          telefono=p["phone"], persona_entrega=p["guardian"], hora_entrada_utc=p["at"],
                                          minutos_al_entrar=package["minutos"], entrada_rapida=1, grupo_acceso=group,
                                          modo_cobro="saldo", guarderia_contratada=int(item["daycare"])))
        self.income(p["payment_method"], total)
        return {"ninos": mapping}

    def op_recharge_packages(self, p):
        packages = {x["id"]: x for x in self.catalog["paquetes"]}
        selections = {int(k): v for k, v in p["paquetes"].items()}
        if not selections or any(k not in packages or v <= 0 for k, v in selections.items()):
            raise Refused("Selecciona paquetes válidos.")
        minutes = sum(packages[k]["minutos"] * v for k, v in selections.items())
        client = self.client(p["cliente_id"]) if p["cliente_id"] else None
        visit = self.visit(p["acceso"]) if p["acceso"] else None
        if client is None and visit is None:
            raise Refused("Selecciona una familia o estancia activa.")
        # The loyalty card: every fifth recharge of a family adds 30 minutes and starts again.
        if client is not None:
            client["recargas_fidelidad"] += 1
            if client["recargas_fidelidad"] >= 5:
                minutes += 30
                client["recargas_fidelidad"] = 0
                client["recompensas_fidelidad"] += 1
            client["minutos_disponibles"] += minutes
        if visit is not None:
            visit["minutos_al_entrar"] += minutes
            visit["modo_cobro"] = "saldo"
        self.income(p["payment_method"], sum(packages[k]["precio"] * v for k, v in selections.items()))
        return {}

    def op_daycare(self, p):
        price = self.daycare_price()
        visits = [v for v in map(self.visit, p["accesos"]) if not v["guarderia_contratada"]]
        for visit in visits:
            visit["guarderia_contratada"] = 1
        self.income(p["payment_method"], len(visits) * price)
        return {}

    def op_exit(self, p):
        visits = [self.visit(reference) for reference in p["accesos"]]
        for visit in visits:
            self.catalog["accesos_activos"].remove(visit)
        if visits and visits[0]["cliente_id"]:
            client = self.client(visits[0]["cliente_id"])
            client["minutos_disponibles"] = max(0, client["minutos_disponibles"] - p["balance_debited"])
        self.income(p["payment_method"], p["total"])
        return {}

    def op_sale(self, p):
        products = {x["id"]: x for x in self.catalog["productos"]}
        total = 0
        for item in p["productos"]:
            product = products.get(item["producto_id"])
            if product is None or product["stock"] < item["cantidad"]:
                raise Refused("Revisa productos, cantidades y existencias.")
            product["stock"] -= item["cantidad"]
            total += product["precio"] * item["cantidad"]
        self.income(p["payment_method"], total)
        return {}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def route(self):
        url = urlparse(self.path)
        action = parse_qs(url.query).get("accion", [""])[0]
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.headers.get("X-API-Key") != self.server.api_key:
            return self.answer(401, {"ok": False, "error": "Clave del equipo no válida."})
        with self.server.lock:
            if not url.path.endswith("/api.php"):
                self.answer(404, {"ok": False, "error": "Ruta desconocida."})
            elif self.command == "GET" and action == "catalogo":
                self.answer(200, {"ok": True, "catalogo": self.server.state.snapshot()})
            elif self.command == "POST" and action == "sincronizar":
                self.answer(200, {"ok": True, "operaciones": self.server.state.sync(json.loads(body)["operaciones"])})
            else:
                self.answer(404, {"ok": False, "error": "Acción desconocida."})

    def answer(self, status, payload):
        data = json.dumps(payload, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    if len(sys.argv) != 3:
        sys.exit("Uso: python3 stubs/server.py PUERTO CLAVE")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.api_key = sys.argv[2]
    server.lock = threading.Lock()
    server.state = State(json.loads((Path(__file__).parent / "catalog.json").read_text(encoding="utf-8")))
    print(f"Servidor de prueba en http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
